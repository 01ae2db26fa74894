using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Dormevan.Ui.Data.Enums;
using Dormevan.Ui.Extensions;

namespace Dormevan.Ui.Components.OpcStatePageComponents.EditAddressComponents
{
    /// <summary>
    /// Radio button for one link type; clicking it reports that type to the parent, which decides
    /// which group is active.
    /// </summary>
    public class EditAddressLinkGroupSelector : ComponentBase
    {
        /// <summary>
        /// The same value is the radio's Value, the source of the label text and the argument
        /// handed to GroupSelectedCallback.
        /// </summary>
        [Parameter, EditorRequired] public DeviceCommunicationType DeviceCommunicationType { get; set; }

        /// <summary>
        /// Raised on every click, including a click on the radio that is already checked, so the
        /// parent may receive the same type more than once.
        /// </summary>
        [Parameter, EditorRequired] public EventCallback<DeviceCommunicationType> GroupSelectedCallback { get; set; }
        /// <summary>
        /// Filled once in OnInitialized, so a later change of DeviceCommunicationType does not
        /// update the label.
        /// </summary>
        private string _labelText = string.Empty;

        protected override void OnInitialized()
        {
            SetLabelText();
        }

        private void SetLabelText()
        {
            _labelText = DeviceCommunicationType.GetDisplayName();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-check");
            // InputRadio must sit inside an InputRadioGroup supplied by the enclosing markup; on
            // its own it fails when rendered.
            builder.OpenComponent<InputRadio<DeviceCommunicationType>>(2);
            builder.AddAttribute(3, "class", "form-check-input");
            builder.AddAttribute(4, "id", "addressEditorRadio");
            // InputRadio's Name names the parent InputRadioGroup to join; the group here has none, so
            // none is given (an enum value there fails the parameter's string type).
            // Selection is reported through onclick rather than through a bound value, so the
            // parent learns of it even without an enclosing InputRadioGroup value.
            builder.AddAttribute(6, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, async () => await GroupSelectedCallback.InvokeAsync(DeviceCommunicationType)));
            builder.AddAttribute(7, "Value", DeviceCommunicationType);
            builder.CloseComponent();
            builder.AddMarkupContent(8, "\r\n    ");
            builder.OpenElement(9, "label");
            builder.AddAttribute(10, "class", "form-check-label mb-1 mt-1");
            builder.AddAttribute(11, "for", DeviceCommunicationType);
            builder.AddContent(12, _labelText);
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
