/*
 * Renders a labelled protocol select for one communication type, with ProtocolType.None always
 * first, followed by ProtocolItems in their order. ProtocolValue is two-way bindable: a selection
 * passes through its setter, which stores it and reports it with ProtocolValueChanged. The select
 * is disabled unless SelectedCommunicationType equals this component's type.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Dormevan.Ui.Data.Enums;
using Dormevan.Ui.Extensions;

namespace Dormevan.Ui.Components.OpcStatePageComponents.EditAddressComponents
{
    public class EditAddressProtocolSelector : ComponentBase
    {
        private string _ariaLabelText = string.Empty;
        private string _communicationTypeId = string.Empty;

        [Parameter]
        public ProtocolType ProtocolValue
        {
            get => _protocolValue;
            set
            {
                // Returning on equal values stops a value the parent sends back from firing
                // ProtocolValueChanged a second time.
                if (_protocolValue == value)
                    return;

                _protocolValue = value;
                ProtocolValueChanged.InvokeAsync(value);
            }
        }

        [Parameter] public DeviceCommunicationType DeviceCommunicationType { get; set; }

        [Parameter, EditorRequired]
        public DeviceCommunicationType SelectedCommunicationType { get; set; }

        /// <summary>
        /// Must be set before rendering, since the options loop enumerates it and a null would
        /// throw there.
        /// </summary>
        [Parameter, EditorRequired] public IEnumerable<ProtocolType> ProtocolItems { get; set; } = null!;
        [Parameter] public EventCallback<ProtocolType> ProtocolValueChanged { get; set; }

        private ProtocolType _protocolValue;

        protected override void OnInitialized()
        {
            // Built once from the enum member's name. For a type named X the select gets the id
            // "XProtocolSelect", which the label's for refers to, and distinct types get distinct
            // ids.
            _communicationTypeId = $"{DeviceCommunicationType}ProtocolSelect";
            _ariaLabelText = $"{DeviceCommunicationType} Protocol Select";
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "label");
            builder.AddAttribute(1, "for", _communicationTypeId);
            builder.AddAttribute(2, "class", "form-label");
            builder.AddMarkupContent(3, "Протокол");
            builder.CloseElement();
            builder.AddMarkupContent(4, "\r\n\r\n");
            builder.OpenComponent<InputSelect<ProtocolType>>(5);
            builder.AddAttribute(6, "class", "form-select");
            builder.AddAttribute(7, "id", _communicationTypeId);
            builder.AddAttribute(8, "aria-label", _ariaLabelText);
            builder.AddAttribute(9, "disabled", SelectedCommunicationType != DeviceCommunicationType);
            builder.AddAttribute(10, "Value", ProtocolValue);
            builder.AddAttribute(11, "ValueChanged", EventCallback.Factory.Create<ProtocolType>(this, value => ProtocolValue = value));
            builder.AddAttribute(12, "ValueExpression", (Expression<Func<ProtocolType>>)(() => ProtocolValue));
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(optionsBuilder =>
            {
                optionsBuilder.OpenElement(14, "option");
                // None is added ahead of the supplied items, so it is offered even when
                // ProtocolItems is empty.
                optionsBuilder.AddAttribute(15, "value", ProtocolType.None);
                optionsBuilder.AddContent(16, ProtocolType.None.GetDisplayName());
                optionsBuilder.CloseElement();
                // Sequence numbers 17 to 19 repeat for each protocol, which Blazor allows in loops
                // because they mark code positions.
                foreach (var protocol in ProtocolItems)
                {
                    optionsBuilder.OpenElement(17, "option");
                    optionsBuilder.AddAttribute(18, "value", protocol);
                    optionsBuilder.AddContent(19, protocol.GetDisplayName());
                    optionsBuilder.CloseElement();
                }
            }));
            builder.CloseComponent();
        }
    }
}
