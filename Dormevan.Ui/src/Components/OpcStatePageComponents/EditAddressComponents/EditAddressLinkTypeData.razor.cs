/*
 * Renders one address entry row for a communication type: a labelled text input with a validation
 * message, placed together with optional configuration content into an
 * EditAddressLinkTypeDataContainer. The input is editable only while the parent's selected
 * communication type equals this row's type. Its text is two-way bindable through InputValue,
 * whose setter stores a change and reports it via InputValueChanged. The validation message is
 * driven by the parent's ValidatedFor expression, so the errors shown come from the parent's model
 * rather than from the input's own value.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Dormevan.Ui.Components.OpcStatePageComponents.EditAddressComponents.EditAddressContainers;
using Dormevan.Ui.Data.Enums;

namespace Dormevan.Ui.Components.OpcStatePageComponents.EditAddressComponents
{
    /// <summary>
    /// TValidatedItem is only the type of the field named by ValidatedFor, so the message can
    /// follow a model property whose type differs from the string being typed.
    /// </summary>
    public class EditAddressLinkTypeData<TValidatedItem> : ComponentBase
    {
        [Parameter, EditorRequired] public string LabelText { get; set; } = string.Empty;
        [Parameter, EditorRequired] public string AddressId { get; set; } = string.Empty;
        [Parameter] public string Placeholder { get; set; } = string.Empty;
        [Parameter] public RenderFragment? ConfigurationContent { get; set; }
        [Parameter, EditorRequired] public DeviceCommunicationType DeviceCommunicationType { get; set; }
        [Parameter, EditorRequired] public DeviceCommunicationType SelectedCommunicationType { get; set; }
        [Parameter, EditorRequired] public Expression<Func<TValidatedItem>> ValidatedFor { get; set; } = null!;

        [Parameter]
        public string InputValue
        {
            get => _inputValue;
            set
            {
                // Equal values return early, so a value the parent echoes back does not trigger a
                // second InputValueChanged.
                if (_inputValue == value)
                    return;

                _inputValue = value;
                InputValueChanged.InvokeAsync(value);
            }
        }


        [Parameter] public EventCallback<string> InputValueChanged { get; set; }

        private string _addressInputId = string.Empty;
        private string _inputText = string.Empty;
        private string _inputValue = string.Empty;

        protected override void OnInitialized()
        {
            // Computed once. For example, AddressId "com" gives "comInput", which ties the label's
            // for to the input's id. A later change of AddressId is not reflected.
            _addressInputId = $"{AddressId}Input";
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EditAddressLinkTypeDataContainer>(0);
            builder.AddAttribute(1, "AddressInput", (RenderFragment)(inputBuilder =>
            {
                inputBuilder.OpenElement(2, "label");
                inputBuilder.AddAttribute(3, "for", _addressInputId);
                inputBuilder.AddAttribute(4, "class", "form-label");
                inputBuilder.AddContent(5, LabelText);
                inputBuilder.CloseElement();
                inputBuilder.AddMarkupContent(6, "\r\n        ");
                inputBuilder.OpenComponent<InputText>(7);
                inputBuilder.AddAttribute(8, "class", "form-control");
                inputBuilder.AddAttribute(9, "id", _addressInputId);
                inputBuilder.AddAttribute(10, "placeholder", Placeholder);
                // With rows for two communication types and the first one selected, only the first
                // row's input accepts text.
                inputBuilder.AddAttribute(11, "disabled", SelectedCommunicationType != DeviceCommunicationType);
                inputBuilder.AddAttribute(12, "Value", InputValue);
                inputBuilder.AddAttribute(13, "ValueChanged", EventCallback.Factory.Create<string>(this, value => InputValue = value));
                inputBuilder.AddAttribute(14, "ValueExpression", (Expression<Func<string>>)(() => InputValue));
                inputBuilder.CloseComponent();
                inputBuilder.AddMarkupContent(15, "\r\n        ");
                inputBuilder.OpenComponent<ValidationMessage<TValidatedItem>>(16);
                inputBuilder.AddAttribute(17, "For", ValidatedFor);
                inputBuilder.CloseComponent();
            }));
            builder.AddAttribute(18, "ConfigurationSelector", (RenderFragment)(selectorBuilder =>
            {
                selectorBuilder.AddContent(19, ConfigurationContent);
            }));
            builder.CloseComponent();
        }
    }
}
