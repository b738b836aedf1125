/*
 * Draws a fan of straight lines from one point on the left to the vertical middle of each of Count
 * rows on the right. Styled properties supply the geometry and the pen, and the static constructor
 * registers them for AffectsRender. Render rebuilds the pen and works out every endpoint from the
 * current values on each pass.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Garsato.Desktop.Controls;

// Рисует линии от центра первой строки слева к центру каждой из Count строк
// справа: строка R (0-based) занимает по вертикали от R*RowHeight до
// (R+1)*RowHeight, линия приходит в её середину.
public sealed class ReplicaConnectors : Control
{
    /// <summary>
    /// With the default of 0, or any negative value, Render draws nothing.
    /// </summary>
    public static readonly StyledProperty<int> CountProperty =
        AvaloniaProperty.Register<ReplicaConnectors, int>(nameof(Count), 0);

    /// <summary>
    /// RowHeight sets both the origin's Y (half of it) and the vertical spacing between line ends.
    /// </summary>
    public static readonly StyledProperty<double> RowHeightProperty =
        AvaloniaProperty.Register<ReplicaConnectors, double>(nameof(RowHeight), 60d);

    // X отправной точки линий слева.
    public static readonly StyledProperty<double> MainCenterXProperty =
        AvaloniaProperty.Register<ReplicaConnectors, double>(nameof(MainCenterX), 36d);

    // X конечных точек линий справа.
    public static readonly StyledProperty<double> ReplicaCenterXProperty =
        AvaloniaProperty.Register<ReplicaConnectors, double>(nameof(ReplicaCenterX), 150d);

    /// <summary>
    /// A null brush makes Render skip drawing entirely.
    /// </summary>
    public static readonly StyledProperty<IBrush?> LineBrushProperty =
        AvaloniaProperty.Register<ReplicaConnectors, IBrush?>(nameof(LineBrush), Brushes.White);

    public static readonly StyledProperty<double> LineThicknessProperty =
        AvaloniaProperty.Register<ReplicaConnectors, double>(nameof(LineThickness), 2d);

    static ReplicaConnectors()
    {
        // Изменение любого из этих свойств требует перерисовки.
        AffectsRender<ReplicaConnectors>(
            CountProperty,
            RowHeightProperty,
            MainCenterXProperty,
            ReplicaCenterXProperty,
            LineBrushProperty,
            LineThicknessProperty);
    }

    public int Count
    {
        get => GetValue(CountProperty);
        set => SetValue(CountProperty, value);
    }

    public double RowHeight
    {
        get => GetValue(RowHeightProperty);
        set => SetValue(RowHeightProperty, value);
    }

    public double MainCenterX
    {
        get => GetValue(MainCenterXProperty);
        set => SetValue(MainCenterXProperty, value);
    }

    public double ReplicaCenterX
    {
        get => GetValue(ReplicaCenterXProperty);
        set => SetValue(ReplicaCenterXProperty, value);
    }

    public IBrush? LineBrush
    {
        get => GetValue(LineBrushProperty);
        set => SetValue(LineBrushProperty, value);
    }

    public double LineThickness
    {
        get => GetValue(LineThicknessProperty);
        set => SetValue(LineThicknessProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        // Nothing is drawn without a brush or without at least one row.
        if (LineBrush is null || Count <= 0)
            return;

        var pen = new Pen(LineBrush, LineThickness, lineCap: PenLineCap.Round);
        // The origin sits at the middle of row 0, so the first line is always horizontal.
        var origin = new Point(MainCenterX, RowHeight / 2.0);

        for (int index = 0; index < Count; index++)
        {
            // Each target is at the middle of its row: with RowHeight 60, index 2 gives Y = 60 *
            // 2.5 = 150, halfway between 120 and 180.
            var target = new Point(ReplicaCenterX, RowHeight * (index + 0.5));
            context.DrawLine(pen, origin, target);
        }
    }
}
