/*
 * Renders a labelled speed select for one communication type, offering a first option valued -1
 * and then three fixed speeds. SpeedValue is two-way bindable through a setter that stores a
 * change and reports it with SpeedValueChanged. On initialization an incoming 0 becomes -1. The
 * select is disabled unless SelectedCommunicationType equals this component's type.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Dormevan.Ui.Data.Enums;

namespace Dormevan.Ui.Components.OpcStatePageComponents.EditAddressComponents
{
    public class EditAddressSpeedSelector : ComponentBase
    {
        private string _ariaLabelText = string.Empty;
        /// <summary>
        /// Value of the first option. For example, a parent passing 0 gets -1 back through
        /// SpeedValueChanged during OnInitialized, while a parent passing 9600 keeps 9600 and is
        /// not notified.
        /// </summary>
        private int _defaultValue = -1;
        private string _communicationTypeId = string.Empty;

        /// <summary>
        /// Listed after the -1 option in this order. A SpeedValue that is neither -1 nor one of
        /// these matches no option.
        /// </summary>
        private IEnumerable<int> _speedItems = new List<int> {9600, 19200, 115200};

        [Parameter]
        public int SpeedValue
        {
            get => _speedValue;
            set
            {
                // Equal values return early, so a value the parent echoes back does not fire
                // SpeedValueChanged again.
                if (_speedValue == value)
                    return;

                _speedValue = value;
                SpeedValueChanged.InvokeAsync(value);
            }
        }

        [Parameter]
        public DeviceCommunicationType DeviceCommunicationType { get; set; }

        [Parameter, EditorRequired]
        public DeviceCommunicationType SelectedCommunicationType { get; set; }

        [Parameter]
        public EventCallback<int> SpeedValueChanged { get; set; }

        private int _speedValue;

        protected override void OnInitialized()
        {
            // Assigns through the setter, so the parent is told about the 0 → -1 change and
            // keeps the same value the list shows.
            SpeedValue = SpeedValue == 0 ? _defaultValue : SpeedValue;
            // Built once. For example, a type named X gives the id "XSelect", tying the label to
            // this select. It differs from the protocol selector's "XProtocolSelect", so both can
            // appear for the same type without an id clash.
            _communicationTypeId = $"{DeviceCommunicationType}Select";
            _ariaLabelText = $"{DeviceCommunicationType} Speed Select";
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "label");
            builder.AddAttribute(1, "for", _communicationTypeId);
            builder.AddAttribute(2, "class", "form-label");
            builder.AddMarkupContent(3, "Скорость");
            builder.CloseElement();
            builder.AddMarkupContent(4, "\r\n");
            builder.OpenComponent<InputSelect<int>>(5);
            builder.AddAttribute(6, "class", "form-select");
            builder.AddAttribute(7, "id", _communicationTypeId);
            builder.AddAttribute(8, "aria-label", _ariaLabelText);
            builder.AddAttribute(9, "disabled", SelectedCommunicationType != DeviceCommunicationType);
            builder.AddAttribute(10, "Value", SpeedValue);
            builder.AddAttribute(11, "ValueChanged", EventCallback.Factory.Create<int>(this, value => SpeedValue = value));
            builder.AddAttribute(12, "ValueExpression", (Expression<Func<int>>)(() => SpeedValue));
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(optionsBuilder =>
            {
                optionsBuilder.OpenElement(14, "option");
                optionsBuilder.AddAttribute(15, "value", _defaultValue);
                // Marks the -1 option as selected when SpeedValue is -1, which after OnInitialized
                // also covers a parent value of 0.
                optionsBuilder.AddAttribute(16, "selected", SpeedValue == _defaultValue);
                optionsBuilder.AddMarkupContent(17, "Авто");
                optionsBuilder.CloseElement();
                foreach (var speed in _speedItems)
                {
                    optionsBuilder.OpenElement(18, "option");
                    optionsBuilder.AddAttribute(19, "value", speed);
                    optionsBuilder.AddContent(20, speed.ToString());
                    optionsBuilder.CloseElement();
                }
            }));
            builder.CloseComponent();
        }
    }
}
