using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using CompiledAvaloniaXaml;
using Garsato.Desktop.ViewModels;
using XamlContext = CompiledAvaloniaXaml.XamlIlContext.Context<Garsato.Desktop.Views.DatabaseDetailView>;
using DataTemplate = Avalonia.Markup.Xaml.Templates.DataTemplate;
using ItemsPanelTemplate = Avalonia.Markup.Xaml.Templates.ItemsPanelTemplate;

namespace Garsato.Desktop.Views
{
    public sealed partial class DatabaseDetailView : UserControl
    {
        /// <summary>
        /// Builds the whole view tree in code: styles first, then a DockPanel whose header, toolbar
        /// and column header dock to the top and whose table list fills the remaining space.
        /// Binding helpers read context.ProvideTargetProperty, so every binding must be created
        /// while the context is the current one.
        /// </summary>
        private static unsafe void XamlIlPopulate(IServiceProvider serviceProvider, DatabaseDetailView view)
        {
            var context = new XamlContext(serviceProvider, new object[] { CompiledAvaloniaXaml.hd.hh.Singleton }, "avares://Garsato/Views/DatabaseDetailView.axaml");
            context.RootObject = view;
            context.IntermediateRoot = view;
            ((ISupportInitialize)view).BeginInit();
            context.PushParent(view);

            // Styles are added before any content so the first layout pass already sees the
            // "step", "next" and "tableBar" classes.
            AddStyles(context, view.Styles);

            var root = new DockPanel();
            view.Content = root;

            // Header with title, steps and actions
            var header = new Border
            {
                Padding = new Thickness(0, 0, 0, 16),
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
            // Dock must be set before the element is added; children without a Dock value default
            // to the left side of a DockPanel.
            DockPanel.SetDock(header, Dock.Top);
            BindResource(context, header, Border.BorderBrushProperty, "SectionDividerBrush");
            root.Children.Add(header);

            var headerStack = new StackPanel { Spacing = 10 };
            header.Child = headerStack;

            headerStack.Children.Add(BuildTitleRow(context));
            headerStack.Children.Add(BuildErrorBox(context));
            headerStack.Children.Add(BuildStepsExpander(context));
            headerStack.Children.Add(BuildProfileChoice(context));

            var profileNote = new TextBlock { TextWrapping = TextWrapping.Wrap };
            BindPath(context, profileNote, TextBlock.TextProperty, XamlIlHelpers.clu());
            // The note shows only while its text is non-null; an empty string would still make it
            // visible.
            BindPath(context, profileNote, Visual.IsVisibleProperty, XamlIlHelpers.clu(), converter: ObjectConverters.IsNotNull);
            headerStack.Children.Add(profileNote);

            headerStack.Children.Add(BuildProfileInfo(context));
            headerStack.Children.Add(BuildTableMap(context));

            var warningsExpander = new Expander { HorizontalAlignment = HorizontalAlignment.Stretch };
            BindPath(context, warningsExpander, HeaderedContentControl.HeaderProperty, XamlIlHelpers.cmv());
            // Header and visibility share one source, so the warnings expander disappears exactly
            // when the header text is null.
            BindPath(context, warningsExpander, Visual.IsVisibleProperty, XamlIlHelpers.cmv(), converter: ObjectConverters.IsNotNull);
            var warningsList = new ItemsControl();
            BindPath(context, warningsList, ItemsControl.ItemsSourceProperty, XamlIlHelpers.cmx());
            warningsExpander.Content = warningsList;
            headerStack.Children.Add(warningsExpander);

            headerStack.Children.Add(BuildEncryptedKeysExpander(context));

            var schemaChanges = new Expander
            {
                Header = "Schema changes since the last scan",
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            // The expander's visibility and its list come from separate sources; the list can hold
            // items while the expander is hidden.
            BindPath(context, schemaChanges, Visual.IsVisibleProperty, XamlIlHelpers.cnz());
            var schemaChangeList = new ItemsControl();
            BindPath(context, schemaChangeList, ItemsControl.ItemsSourceProperty, XamlIlHelpers.cob());
            schemaChanges.Content = schemaChangeList;
            headerStack.Children.Add(schemaChanges);

            // The toolbar and column header dock to the top below the header, in this order,
            // because a DockPanel stacks top-docked children in insertion order.
            root.Children.Add(BuildBulkToolbar(context));
            root.Children.Add(BuildColumnHeader(context));

            // Table list
            var tables = new ListBox
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                Margin = new Thickness(0, 0, 0, 12),
            };
            BindPath(context, tables, ItemsControl.ItemsSourceProperty, XamlIlHelpers.cou());
            // The selected row is two-way with the view model, so choosing a table here and
            // choosing it from the map stay in sync.
            BindPath(context, tables, SelectingItemsControl.SelectedItemProperty, XamlIlHelpers.cox());
            BindPath(context, tables, Visual.IsVisibleProperty, XamlIlHelpers.cjc());
            tables.ItemTemplate = new DataTemplate
            {
                DataType = typeof(TableRowViewModel),
                Content = Deferred(&XamlClosure_3.Build_8, context),
            };
            // The table list is added last and has no Dock value, so it fills whatever space the
            // docked parts leave.
            root.Children.Add(tables);

            // Pops the parent pushed above; the push and pop must stay paired or later template
            // builds see the wrong parent.
            context.PopParent();
            ((ISupportInitialize)view).EndInit();

            // The name scope is attached only after EndInit and then completed; names registered
            // later would not be found.
            if (view is StyledElement element)
            {
                NameScope.SetNameScope(element, context.AvaloniaNameScope);
            }
            context.AvaloniaNameScope.Complete();
        }

        private static void AddStyles(XamlContext context, Styles styles)
        {
            var transparent = new ImmutableSolidColorBrush(0x00FFFFFFu);

            styles.Add(NewStyle(Of(typeof(Border)).Class("step"),
                new Setter(Border.BorderBrushProperty, StyleResource(context, "SectionDividerBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(7, 7, 7, 7)),
                new Setter(Decorator.PaddingProperty, new Thickness(10, 6, 10, 6)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 8, 8))));

            styles.Add(NewStyle(Of(typeof(Border)).Class("step").Class("todo"),
                new Setter(Border.BorderBrushProperty, StyleResource(context, "GarsatoWarningBrush"))));

            styles.Add(NewStyle(Of(typeof(Border)).Class("step").Class("done"),
                new Setter(Border.BorderBrushProperty, StyleResource(context, "GarsatoCardDoneBrush"))));

            styles.Add(NewStyle(Of(typeof(Button)).Class("stepButton"),
                new Setter(TemplatedControl.BackgroundProperty, transparent),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0, 0, 0, 0))));

            // Inside an expander the step and next cards lose their rounded corners. This style
            // comes after the base "step" style and before the base "next" style, so it overrides
            // corners for steps but the later "next" style still decides the corner radius of next
            // cards.
            var expanderCards = new List<Selector>
            {
                Of(typeof(Expander)).Descendant().OfType(typeof(Border)).Class("step"),
                Of(typeof(Expander)).Descendant().OfType(typeof(Border)).Class("next"),
            };
            styles.Add(NewStyle(Selectors.Or(expanderCards),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(0, 0, 0, 0))));

            styles.Add(NewStyle(Of(typeof(Border)).Class("next"),
                new Setter(Border.BorderBrushProperty, StyleResource(context, "GarsatoPrimaryBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(7, 7, 7, 7)),
                new Setter(Decorator.PaddingProperty, new Thickness(12, 10, 12, 10))));

            styles.Add(NewStyle(Of(typeof(TextBlock)).Class("keyStatus"),
                new Setter(TextBlock.ForegroundProperty, StyleResource(context, "GarsatoWarningBrush"))));

            // "reachable" overrides the warning colour of the base keyStatus style only because it
            // is added after that style.
            styles.Add(NewStyle(Of(typeof(TextBlock)).Class("keyStatus").Class("reachable"),
                new Setter(TextBlock.ForegroundProperty, StyleResource(context, "GarsatoTextBrush"))));

            // 1,200,000 ticks is 120 ms; the transition animates the bar's scale when the pointer
            // enters or leaves a map bar.
            var barTransitions = new Transitions
            {
                new TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromTicks(1200000L),
                    Easing = new CubicEaseOut(),
                },
            };
            styles.Add(NewStyle(Of(typeof(Border)).Class("tableBar"),
                new Setter(Layoutable.WidthProperty, 7d),
                new Setter(Layoutable.HeightProperty, 28d),
                new Setter(Border.BackgroundProperty, StyleResource(context, "SectionDividerBrush")),
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1)")),
                new Setter(Animatable.TransitionsProperty, barTransitions)));

            styles.Add(NewStyle(Of(typeof(Button)).Class("mapBar"),
                new Setter(TemplatedControl.BackgroundProperty, transparent),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0, 0, 0, 0)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))));

            // The button template paints its own hover and pressed background on
            // PART_ContentPresenter; forcing it transparent leaves the bar's own growth as the
            // only hover feedback.
            var mapBarPresenters = new List<Selector>
            {
                Of(typeof(Button)).Class("mapBar").Class(":pointerover").Template().OfType(typeof(ContentPresenter)).Name("PART_ContentPresenter"),
                Of(typeof(Button)).Class("mapBar").Class(":pressed").Template().OfType(typeof(ContentPresenter)).Name("PART_ContentPresenter"),
            };
            styles.Add(NewStyle(Selectors.Or(mapBarPresenters),
                new Setter(ContentPresenter.BackgroundProperty, transparent)));

            // On hover a bar grows 1.3 times in width and 1.12 times in height, for example from
            // 7×28 to about 9.1×31.4, without changing layout because it is a render transform.
            styles.Add(NewStyle(Of(typeof(Button)).Class("mapBar").Class(":pointerover").Descendant().OfType(typeof(Border)).Class("tableBar"),
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1.3, 1.12)"))));

            // "personal" and "done" set the same property with equal weight, so on a bar that has
            // both classes the later "done" colour wins.
            styles.Add(NewStyle(Of(typeof(Border)).Class("tableBar").Class("personal"),
                new Setter(Border.BackgroundProperty, StyleResource(context, "GarsatoWarningBrush"))));

            styles.Add(NewStyle(Of(typeof(Border)).Class("tableBar").Class("done"),
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF29CCBBu))));

            // Encrypted bars keep their fill colour and get a 5-pixel top border, so this mark can
            // sit on top of either state.
            styles.Add(NewStyle(Of(typeof(Border)).Class("tableBar").Class("encrypted"),
                new Setter(Border.BorderBrushProperty, StyleResource(context, "GarsatoTextBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(0, 5, 0, 0))));
        }

        private static Grid BuildTitleRow(XamlContext context)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

            var titles = new StackPanel();
            var title = new TextBlock();
            BindPath(context, title, TextBlock.TextProperty, XamlIlHelpers.ciy());
            title.Classes.Add("h1");
            titles.Children.Add(title);
            var subtitle = new TextBlock { Opacity = 0.7 };
            BindPath(context, subtitle, TextBlock.TextProperty, XamlIlHelpers.cja());
            titles.Children.Add(subtitle);
            grid.Children.Add(titles);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Top,
            };
            Grid.SetColumn(actions, 1);
            // The action buttons share their visibility source with the steps, the toolbar, the
            // column header and the table list, so they all show and hide together.
            BindPath(context, actions, Visual.IsVisibleProperty, XamlIlHelpers.cjc());

            var dryRun = new Button { Content = "Dry run" };
            BindPath(context, dryRun, Button.CommandProperty, XamlIlHelpers.cje());
            dryRun.Classes.Add("accent");
            dryRun.Padding = new Thickness(16, 6, 16, 6);
            ToolTip.SetTip(dryRun, "Calculate every change and show before/after samples. Writes nothing.");
            actions.Children.Add(dryRun);

            var anonymize = new Button { Content = "Anonymize…" };
            BindPath(context, anonymize, Button.CommandProperty, XamlIlHelpers.cjg());
            // The Anonymize button has its own enabled binding besides its command, matching the
            // tip that it becomes available only after a successful dry run.
            BindPath(context, anonymize, InputElement.IsEnabledProperty, XamlIlHelpers.cji());
            anonymize.Padding = new Thickness(16, 6, 16, 6);
            ToolTip.SetTip(anonymize, "Available after a successful dry run.");
            actions.Children.Add(anonymize);

            grid.Children.Add(actions);
            return grid;
        }

        private static Border BuildErrorBox(XamlContext context)
        {
            var box = new Border();
            BindPath(context, box, Visual.IsVisibleProperty, XamlIlHelpers.cjk());
            BindResource(context, box, Border.BorderBrushProperty, "GarsatoErrorBrush");
            box.BorderThickness = new Thickness(1, 1, 1, 1);
            box.CornerRadius = new CornerRadius(7, 7, 7, 7);
            box.Padding = new Thickness(10, 10, 10, 10);

            var message = new TextBlock();
            BindPath(context, message, TextBlock.TextProperty, XamlIlHelpers.cjm());
            BindResource(context, message, TextBlock.ForegroundProperty, "GarsatoErrorBrush");
            message.TextWrapping = TextWrapping.Wrap;
            box.Child = message;
            return box;
        }

        private static unsafe Expander BuildStepsExpander(XamlContext context)
        {
            var expander = new Expander { Header = "Steps and actions" };
            BindPath(context, expander, Expander.IsExpandedProperty, XamlIlHelpers.cjp());
            expander.HorizontalAlignment = HorizontalAlignment.Stretch;
            BindPath(context, expander, Visual.IsVisibleProperty, XamlIlHelpers.cjc());

            var content = new StackPanel { Spacing = 10 };
            expander.Content = content;

            var steps = new ItemsControl();
            BindPath(context, steps, ItemsControl.ItemsSourceProperty, XamlIlHelpers.cjr());
            // Each step card carries a right and bottom margin of 8, so the item panel built here
            // needs no spacing of its own.
            steps.ItemsPanel = new ItemsPanelTemplate { Content = Deferred(&XamlClosure_3.Build_1, context) };
            steps.ItemTemplate = new DataTemplate
            {
                DataType = typeof(StepItem),
                Content = Deferred(&XamlClosure_3.Build_2, context),
            };
            content.Children.Add(steps);

            // Next step card
            var nextCard = new Border();
            nextCard.Classes.Add("next");
            BindPath(context, nextCard, Visual.IsVisibleProperty, XamlIlHelpers.ckh());
            var nextGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            nextCard.Child = nextGrid;

            var nextText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            nextText.Children.Add(new TextBlock
            {
                Text = "Next step",
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Opacity = 0.7,
            });
            var nextDescription = new TextBlock();
            BindPath(context, nextDescription, TextBlock.TextProperty, XamlIlHelpers.ckk());
            nextDescription.TextWrapping = TextWrapping.Wrap;
            nextText.Children.Add(nextDescription);
            nextGrid.Children.Add(nextText);

            var nextAction = new Button();
            Grid.SetColumn(nextAction, 1);
            BindPath(context, nextAction, ContentControl.ContentProperty, XamlIlHelpers.ckn());
            BindPath(context, nextAction, Button.CommandProperty, XamlIlHelpers.ckp());
            nextAction.Classes.Add("accent");
            nextAction.Margin = new Thickness(12, 0, 0, 0);
            nextAction.VerticalAlignment = VerticalAlignment.Center;
            // The same inverted flag also disables "Suggest classifications" and "Use these
            // settings", so none of these three can start while it is set.
            BindPath(context, nextAction, InputElement.IsEnabledProperty, XamlIlHelpers.cks(), negate: true);
            nextGrid.Children.Add(nextAction);

            content.Children.Add(nextCard);

            // Action buttons
            var buttons = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };

            var suggest = new Button { Content = "Suggest classifications" };
            BindPath(context, suggest, Button.CommandProperty, XamlIlHelpers.cku());
            BindPath(context, suggest, InputElement.IsEnabledProperty, XamlIlHelpers.cks(), negate: true);
            buttons.Children.Add(suggest);

            var accept = new Button { Content = "Accept suggestions" };
            BindPath(context, accept, Button.CommandProperty, XamlIlHelpers.ckw());
            ToolTip.SetTip(accept, "Applies suggestions to tables you have not set yourself");
            buttons.Children.Add(accept);

            var reviewNext = new Button { Content = "Review next table" };
            BindPath(context, reviewNext, Button.CommandProperty, XamlIlHelpers.cky());
            ToolTip.SetTip(reviewNext, "Opens the next table with columns that look personal but stay unchanged");
            buttons.Children.Add(reviewNext);

            var persons = new Button { Content = "Persons & references" };
            BindPath(context, persons, Button.CommandProperty, XamlIlHelpers.cla());
            ToolTip.SetTip(persons, "Shown in the right panel");
            buttons.Children.Add(persons);

            var more = new Button { Content = "More ▾" };
            var moreMenu = new MenuFlyout();
            moreMenu.Items.Add(NewMenuItem(context, "Rescan schema", XamlIlHelpers.clc()));
            moreMenu.Items.Add(NewMenuItem(context, "Add to workspace", XamlIlHelpers.cle()));
            moreMenu.Items.Add(NewMenuItem(context, "Export profile…", XamlIlHelpers.clg()));
            moreMenu.Items.Add(NewMenuItem(context, "Use another profile file…", XamlIlHelpers.cli()));
            more.Flyout = moreMenu;
            buttons.Children.Add(more);

            content.Children.Add(buttons);
            return expander;
        }

        private static Border BuildProfileChoice(XamlContext context)
        {
            var card = new Border();
            card.Classes.Add("next");
            // The choice card appears only while its question is non-null; "Start empty" has no
            // busy guard, unlike "Use these settings".
            BindPath(context, card, Visual.IsVisibleProperty, XamlIlHelpers.cll(), converter: ObjectConverters.IsNotNull);

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
            card.Child = grid;

            var question = new TextBlock();
            BindPath(context, question, TextBlock.TextProperty, XamlIlHelpers.cln());
            question.TextWrapping = TextWrapping.Wrap;
            question.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(question);

            var useSettings = new Button { Content = "Use these settings" };
            Grid.SetColumn(useSettings, 1);
            BindPath(context, useSettings, Button.CommandProperty, XamlIlHelpers.clp());
            useSettings.Classes.Add("accent");
            useSettings.Margin = new Thickness(12, 0, 0, 0);
            useSettings.VerticalAlignment = VerticalAlignment.Center;
            BindPath(context, useSettings, InputElement.IsEnabledProperty, XamlIlHelpers.cks(), negate: true);
            grid.Children.Add(useSettings);

            var startEmpty = new Button { Content = "Start empty" };
            Grid.SetColumn(startEmpty, 2);
            BindPath(context, startEmpty, Button.CommandProperty, XamlIlHelpers.clr());
            startEmpty.Margin = new Thickness(8, 0, 0, 0);
            startEmpty.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(startEmpty);

            return card;
        }

        private static WrapPanel BuildProfileInfo(XamlContext context)
        {
            var panel = new WrapPanel { Opacity = 0.6, ItemSpacing = 4 };
            // Both the visibility and the text come from one path, so the help button disappears
            // along with an empty or null path.
            BindPath(context, panel, Visual.IsVisibleProperty, XamlIlHelpers.clw(), converter: StringConverters.IsNotNullOrEmpty);

            var profilePath = new TextBlock();
            BindPath(context, profilePath, TextBlock.TextProperty, XamlIlHelpers.clw());
            profilePath.FontSize = 11;
            profilePath.TextWrapping = TextWrapping.Wrap;
            profilePath.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(profilePath);

            var help = new Button();
            BindPath(context, help, Button.CommandProperty, XamlIlHelpers.cly());
            ToolTip.SetTip(help, "What is a profile?");
            help.Cursor = new Cursor(StandardCursorType.Hand);
            // A 14×14 button with a corner radius of 7 draws as a circle, since the radius is half
            // the side.
            help.Width = 14;
            help.Height = 14;
            help.Padding = new Thickness(0, 0, 0, 0);
            help.CornerRadius = new CornerRadius(7, 7, 7, 7);
            help.VerticalAlignment = VerticalAlignment.Center;
            help.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
            help.BorderThickness = new Thickness(1, 1, 1, 1);
            BindResource(context, help, TemplatedControl.BorderBrushProperty, "GarsatoTextMutedBrush");
            help.Content = new TextBlock
            {
                Text = "?",
                FontSize = 9,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            panel.Children.Add(help);

            return panel;
        }

        private static unsafe StackPanel BuildTableMap(XamlContext context)
        {
            var panel = new StackPanel { Spacing = 10, Margin = new Thickness(0, 6, 0, 0) };
            BindPath(context, panel, Visual.IsVisibleProperty, XamlIlHelpers.cma());

            var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            titleRow.Children.Add(new TextBlock { Text = "Data tables", FontSize = 14 });
            var summary = new TextBlock();
            Grid.SetColumn(summary, 1);
            BindPath(context, summary, TextBlock.TextProperty, XamlIlHelpers.cmd());
            summary.FontSize = 14;
            BindPath(context, summary, ToolTip.TipProperty, XamlIlHelpers.cmg());
            titleRow.Children.Add(summary);
            panel.Children.Add(titleRow);

            var map = new ItemsControl();
            BindPath(context, map, ItemsControl.ItemsSourceProperty, XamlIlHelpers.cmi());
            map.ItemsPanel = new ItemsPanelTemplate { Content = Deferred(&XamlClosure_3.Build_3, context) };
            map.ItemTemplate = new DataTemplate
            {
                DataType = typeof(TableMapItem),
                Content = Deferred(&XamlClosure_3.Build_4, context),
            };
            panel.Children.Add(map);

            return panel;
        }

        private static unsafe Expander BuildEncryptedKeysExpander(XamlContext context)
        {
            var expander = new Expander();
            BindPath(context, expander, HeaderedContentControl.HeaderProperty, XamlIlHelpers.cna());
            expander.HorizontalAlignment = HorizontalAlignment.Stretch;
            // As with the warnings, a null header hides the whole encrypted-keys section.
            BindPath(context, expander, Visual.IsVisibleProperty, XamlIlHelpers.cna(), converter: ObjectConverters.IsNotNull);

            var content = new StackPanel { Spacing = 10 };
            expander.Content = content;

            content.Children.Add(new TextBlock
            {
                Text = "SQL Server encrypts these columns. Garsato keeps them unchanged: they stay encrypted with their original values.",
                FontSize = 12,
                Opacity = 0.75,
                TextWrapping = TextWrapping.Wrap,
            });

            var keys = new ItemsControl();
            BindPath(context, keys, ItemsControl.ItemsSourceProperty, XamlIlHelpers.cnc());
            keys.ItemTemplate = new DataTemplate
            {
                DataType = typeof(AlwaysEncryptedKeyItem),
                Content = Deferred(&XamlClosure_3.Build_5, context),
            };
            content.Children.Add(keys);

            return expander;
        }

        private static WrapPanel BuildBulkToolbar(XamlContext context)
        {
            var toolbar = new WrapPanel
            {
                ItemSpacing = 8,
                LineSpacing = 6,
                Margin = new Thickness(0, 10, 0, 6),
            };
            DockPanel.SetDock(toolbar, Dock.Top);
            BindPath(context, toolbar, Visual.IsVisibleProperty, XamlIlHelpers.cjc());

            toolbar.Children.Add(new TextBlock { Text = "Show", VerticalAlignment = VerticalAlignment.Center });

            var filter = new ComboBox();
            BindPath(context, filter, ItemsControl.ItemsSourceProperty, XamlIlHelpers.cod());
            BindPath(context, filter, SelectingItemsControl.SelectedItemProperty, XamlIlHelpers.cog());
            filter.MinWidth = 170;
            toolbar.Children.Add(filter);

            var selectionInfo = new TextBlock();
            BindPath(context, selectionInfo, TextBlock.TextProperty, XamlIlHelpers.coi());
            selectionInfo.VerticalAlignment = VerticalAlignment.Center;
            selectionInfo.Opacity = 0.65;
            selectionInfo.Margin = new Thickness(0, 0, 16, 0);
            toolbar.Children.Add(selectionInfo);

            var selectShown = new Button { Content = "Select shown" };
            BindPath(context, selectShown, Button.CommandProperty, XamlIlHelpers.cok());
            // Both buttons share one command; the boolean parameter picks the action: true selects
            // every shown table, false clears the selection.
            selectShown.CommandParameter = true;
            toolbar.Children.Add(selectShown);

            var selectNone = new Button { Content = "Select none" };
            BindPath(context, selectNone, Button.CommandProperty, XamlIlHelpers.cok());
            selectNone.CommandParameter = false;
            toolbar.Children.Add(selectNone);

            toolbar.Children.Add(new TextBlock { Text = "Set selected to", VerticalAlignment = VerticalAlignment.Center });

            var classification = new ComboBox();
            BindPath(context, classification, ItemsControl.ItemsSourceProperty, XamlIlHelpers.con());
            BindPath(context, classification, SelectingItemsControl.SelectedItemProperty, XamlIlHelpers.coq());
            toolbar.Children.Add(classification);

            var apply = new Button { Content = "Apply" };
            BindPath(context, apply, Button.CommandProperty, XamlIlHelpers.cos());
            toolbar.Children.Add(apply);

            return toolbar;
        }

        private static Border BuildColumnHeader(XamlContext context)
        {
            var border = new Border
            {
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(12, 6, 12, 6),
            };
            DockPanel.SetDock(border, Dock.Top);
            BindResource(context, border, Border.BorderBrushProperty, "SectionDividerBrush");
            border.BorderThickness = new Thickness(0, 0, 0, 1);
            BindPath(context, border, Visual.IsVisibleProperty, XamlIlHelpers.cjc());

            // Six columns with the first one, 32 wide, left without a title; titles start at
            // column 1. The row template must use the same column widths or the headings drift out
            // of line.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("32,2*,90,2*,150,110") };
            border.Child = grid;

            grid.Children.Add(NewColumnTitle("Table", 1));
            var rows = NewColumnTitle("Rows", 2);
            rows.HorizontalAlignment = HorizontalAlignment.Right;
            // The Rows title is right-aligned with a 12-pixel margin so it lines up with numbers
            // right-aligned in the rows below.
            rows.Margin = new Thickness(0, 0, 12, 0);
            grid.Children.Add(rows);
            grid.Children.Add(NewColumnTitle("Suggested", 3));
            grid.Children.Add(NewColumnTitle("Classification", 4));

            return border;
        }

        private static TextBlock NewColumnTitle(string text, int column)
        {
            var title = new TextBlock();
            Grid.SetColumn(title, column);
            title.Text = text;
            title.FontWeight = FontWeight.SemiBold;
            return title;
        }

        private static MenuItem NewMenuItem(XamlContext context, string header, IPropertyInfo command)
        {
            var item = new MenuItem { Header = header };
            BindPath(context, item, MenuItem.CommandProperty, command);
            return item;
        }

        /// <summary>
        /// A null previous selector makes this the start of a selector chain.
        /// </summary>
        private static Selector Of(Type type) => Selectors.OfType(null, type);

        private static Style NewStyle(Selector selector, params SetterBase[] setters)
        {
            var style = new Style { Selector = selector };
            foreach (SetterBase setter in setters)
            {
                style.Add(setter);
            }
            return style;
        }

        /// <summary>
        /// Item and panel templates are not built here; the function pointer is stored and run once
        /// per realised item, so each table row, step or key gets its own fresh controls.
        /// </summary>
        private static unsafe object Deferred(delegate*<IServiceProvider, object> build, XamlContext context)
            => XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)build, context);

        /// <summary>
        /// Setting ProvideTargetProperty before ProvideValue and clearing it after is required: the
        /// extension reads the target property from the context, and a stale value would leak into
        /// the next binding built from the same context.
        /// </summary>
        private static void BindPath(XamlContext context, AvaloniaObject target, AvaloniaProperty property, IPropertyInfo source, bool negate = false, IValueConverter? converter = null)
        {
            var builder = new CompiledBindingPathBuilder();
            if (negate)
            {
                // Not() is added to the path before the property, so the bound value is inverted;
                // the busy-style flag used with negate: true disables a button while it is true.
                builder = builder.Not();
            }
            var extension = new CompiledBindingExtension(builder.Property(source, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            if (converter != null)
            {
                extension.Converter = converter;
            }
            context.ProvideTargetProperty = property;
            CompiledBinding binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            target.Bind(property, binding);
        }

        private static void BindResource(XamlContext context, AvaloniaObject target, AvaloniaProperty property, string key)
            => target.Bind(property, Resource(context, property, key));

        /// <summary>
        /// Style setters have no concrete target at build time, so a shared placeholder property
        /// from the helpers stands in as the target for resource lookup.
        /// </summary>
        private static BindingBase StyleResource(XamlContext context, string key)
            => Resource(context, XamlIlHelpers.bzv(), key);

        /// <summary>
        /// Same set-then-clear rule as BindPath: DynamicResourceExtension reads the target property
        /// from the context, so it must never outlive this one call.
        /// </summary>
        private static BindingBase Resource(XamlContext context, object targetProperty, string key)
        {
            context.ProvideTargetProperty = targetProperty;
            BindingBase binding = new DynamicResourceExtension(key).ProvideValue(context);
            context.ProvideTargetProperty = null;
            return binding;
        }
    }
}
