/*
 * Renders a select for the LAPB address with four fixed choices and exposes the choice as a
 * two-way bindable LapbValue parameter. A change in the select goes through the LapbValue setter,
 * which stores it and reports it to the parent through LapbValueChanged.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace Dormevan.Ui.Components.OpcStatePageComponents.EditAddressComponents
{
    public class EditAddressCommonSettings : ComponentBase
    {
        [Parameter]
        public int LapbValue
        {
            get => _lapbValue;
            set
            {
                // Skipping equal values keeps the parent from being notified again when it passes
                // back the value it just received. For example, picking 10 notifies once, and the
                // 10 that comes back from the parent returns here.
                if (_lapbValue == value)
                    return;

                _lapbValue = value;
                LapbValueChanged.InvokeAsync(value);
            }
        }

        [Parameter] public EventCallback<int> LapbValueChanged { get; set; }

        private int _lapbValue;

        /// <summary>
        /// Options are shown in list order. The field's default of 0 equals the first entry, so an
        /// unset value matches the first option.
        /// </summary>
        private List<int> _lapbAddresses = new List<int> {0, 2, 10, 20};

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row mt-1");
            builder.AddMarkupContent(2, "<h6 class=\"h6\">Общие настройки</h6>\r\n\r\n    ");
            builder.AddMarkupContent(3, "<label class=\"form-label mb-1\" for=\"lapbAddress\">Номер прибора в подсети (LAPB-адрес)</label>\r\n    ");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "col-6");
            builder.OpenComponent<InputSelect<int>>(6);
            builder.AddAttribute(7, "class", "form-select");
            builder.AddAttribute(8, "id", "lapbAddress");
            builder.AddAttribute(9, "aria-label", "LAPB address select");
            builder.AddAttribute(10, "Value", LapbValue);
            builder.AddAttribute(11, "ValueChanged", EventCallback.Factory.Create<int>(this, value => LapbValue = value));
            builder.AddAttribute(12, "ValueExpression", (Expression<Func<int>>)(() => LapbValue));
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(optionsBuilder =>
            {
                // Every option reuses sequence numbers 14 to 16. Blazor sequence numbers mark
                // places in the code, not individual items, so a loop may repeat them.
                foreach (var lapb in _lapbAddresses)
                {
                    optionsBuilder.OpenElement(14, "option");
                    optionsBuilder.AddAttribute(15, "value", lapb);
                    optionsBuilder.AddContent(16, lapb);
                    optionsBuilder.CloseElement();
                }
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
