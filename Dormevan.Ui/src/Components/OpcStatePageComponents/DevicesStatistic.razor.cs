/*
 * Renders a footer fixed to the bottom of the page that shows device counters from the bound view
 * model as labelled bold values. BuildRenderTree opens four nested elements (footer, card, card
 * body, paragraph) and alternates static label markup with calls to AddBold. It then closes all
 * four in reverse order. The sequence numbers advance by three per label because each AddBold call
 * uses two numbers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Dormevan.Ui.ViewModels.OpcStateViewModels;

namespace Dormevan.Ui.Components.OpcStatePageComponents;

public class DevicesStatistic : ComponentBase
{
    /// <summary>
    /// EditorRequired only produces a design-time warning, so a null view model still causes an
    /// exception when rendering reads its properties.
    /// </summary>
    [Parameter, EditorRequired] public DevicesStatisticViewModel DevicesStatisticView { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "footer");
        builder.AddAttribute(1, "class", "footer fixed-bottom");
        builder.AddAttribute(2, "style", "z-index: 500");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card d-flex my-auto justify-content-start text-center");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "card-body d-flex my-auto justify-content-start align-items-center");

        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "mb-0");

        builder.AddMarkupContent(9, "\r\n            Всего устройств: ");
        // AddBold consumes 10 and 11, so the next label starts at 12; each later pair follows the
        // same step.
        AddBold(builder, 10, DevicesStatisticView.Devices);
        builder.AddMarkupContent(12, ";\r\n            Опрашиваемых: ");
        AddBold(builder, 13, DevicesStatisticView.Enabled);
        builder.AddMarkupContent(15, ";\r\n            С конфигурацией: ");
        AddBold(builder, 16, DevicesStatisticView.WithConfig);
        builder.AddMarkupContent(18, ";\r\n            Подписанных: ");
        AddBold(builder, 19, DevicesStatisticView.Subscribed);
        builder.AddMarkupContent(21, ";\r\n            Данные за сегодня: ");
        AddBold(builder, 22, DevicesStatisticView.Today);
        builder.AddMarkupContent(24, "\r\n            Пред. час: ");
        AddBold(builder, 25, DevicesStatisticView.PrevHour);
        builder.AddMarkupContent(27, ";\r\n            Тек. час: ");
        AddBold(builder, 28, DevicesStatisticView.CurrentHour);
        builder.AddMarkupContent(30, ";\r\n            В очереди: ");
        AddBold(builder, 31, DevicesStatisticView.InQueue);

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps value in a b element and uses two sequence numbers, sequence and sequence + 1, which
    /// callers must leave free. AddContent renders the value as encoded text, not as markup.
    /// </summary>
    private static void AddBold(RenderTreeBuilder builder, int sequence, object value)
    {
        builder.OpenElement(sequence, "b");
        builder.AddContent(sequence + 1, value);
        builder.CloseElement();
    }
}
