/*
 * Renders the add-device dialog: a modal form whose validated model is one EditedDevice, holding a
 * name field and an address editor that receives the same instance as a cascading value. On valid
 * submit the modal calls SaveDevice. SaveDevice has the captured address editor build its address,
 * maps the device to a table row model, hands that to the port devices service and closes the
 * dialog through the parent's callback. The header close button and the modal's own close path use
 * that same parent callback, so the parent decides how the dialog goes away.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Dormevan.Ui.Components.OpcStatePageComponents.EditAddressComponents;
using Dormevan.Ui.Data.Interfaces.ViewServices;
using Dormevan.Ui.Extensions.MapExtensions;
using Dormevan.Ui.Shared.EditModalWindow;
using Dormevan.Ui.ViewModels;
using Dormevan.Ui.ViewModels.OpcStateViewModels;

namespace Dormevan.Ui.Components.OpcStatePageComponents.ChangeDeviceComponents
{
    public class AddDevice : ComponentBase
    {
        [Parameter, EditorRequired] public EventCallback ModalWindowCloseCallback { get; set; }

        /// <summary>
        /// Runs only through OnValidSubmitFunc, so validation of AddedDevice has already passed.
        /// BuildDeviceAddress must come before the mapping, because reversing them would build the
        /// row model before the address editor had run. Closing comes last, after the device has
        /// been added.
        /// </summary>
        private async Task SaveDevice()
        {
            _editAddress.BuildDeviceAddress();

            PortDevicesViewService.AddDevice(new TableDeviceViewModel(AddedDevice.MapEditedDeviceFormToIlPort()));
            await ModalWindowCloseCallback.InvokeAsync();
        }

        [Inject] private IPortDevicesViewService PortDevicesViewService { get; set; } = null!;

        /// <summary>
        /// The same instance is the form's validation model, the target of the name input and the
        /// cascading value read by EditAddress, so edits made in either editor land in the object
        /// that SaveDevice maps.
        /// </summary>
        private EditedDevice AddedDevice { get; set; } = new();
        /// <summary>
        /// Starts as a placeholder and is replaced by the rendered EditAddress through the
        /// reference capture in the body. Submit can only come from the rendered form, so
        /// SaveDevice sees the captured instance.
        /// </summary>
        private EditAddress _editAddress = new();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EditModalWindow>(0);
            builder.AddAttribute(1, "ValidateModel", (object)AddedDevice);
            builder.AddAttribute(2, "OnValidSubmitFunc", new Func<Task>(SaveDevice));
            builder.AddAttribute(3, "CloseButtonClickedCallback", EventCallback.Factory.Create(this, ModalWindowCloseCallback));
            builder.AddAttribute(4, "ModalHeader", (RenderFragment)(headerBuilder =>
            {
                headerBuilder.OpenComponent<EditModalHeader>(5);
                headerBuilder.AddAttribute(6, "ModalTitle", "Добавить устройство");
                headerBuilder.AddAttribute(7, "CloseButtonClickedCallback", EventCallback.Factory.Create(this, ModalWindowCloseCallback));
                headerBuilder.CloseComponent();
            }));
            builder.AddAttribute(8, "ModalBody", (RenderFragment)(bodyBuilder =>
            {
                bodyBuilder.OpenComponent<InputElementContainer>(9);
                bodyBuilder.AddAttribute(10, "ChildContent", (RenderFragment)(nameBuilder =>
                {
                    nameBuilder.AddMarkupContent(11, "<label class=\"form-label\">Название устройства</label>\r\n            ");
                    nameBuilder.OpenComponent<InputText>(12);
                    nameBuilder.AddAttribute(13, "class", "form-control");
                    nameBuilder.AddAttribute(14, "Value", AddedDevice.Name);
                    // ValueChanged writes straight into AddedDevice.Name. ValueExpression and the
                    // ValidationMessage's For both point at that same property, so its validation
                    // messages appear under this input.
                    nameBuilder.AddAttribute(15, "ValueChanged", EventCallback.Factory.Create<string>(this, value => AddedDevice.Name = value));
                    nameBuilder.AddAttribute(16, "ValueExpression", (Expression<Func<string>>)(() => AddedDevice.Name));
                    nameBuilder.CloseComponent();
                    nameBuilder.AddMarkupContent(17, "\r\n            ");
                    nameBuilder.OpenComponent<ValidationMessage<string>>(18);
                    nameBuilder.AddAttribute(19, "For", (Expression<Func<string>>)(() => AddedDevice.Name));
                    nameBuilder.CloseComponent();
                }));
                bodyBuilder.CloseComponent();
                bodyBuilder.AddMarkupContent(20, "\r\n        ");
                bodyBuilder.OpenComponent<InputElementContainer>(21);
                bodyBuilder.AddAttribute(22, "ChildContent", (RenderFragment)(addressBuilder =>
                {
                    addressBuilder.OpenComponent<CascadingValue<EditedDevice>>(23);
                    addressBuilder.AddAttribute(24, "Value", AddedDevice);
                    addressBuilder.AddAttribute(25, "ChildContent", (RenderFragment)(editBuilder =>
                    {
                        editBuilder.OpenComponent<EditAddress>(26);
                        editBuilder.AddComponentReferenceCapture(27, component => _editAddress = (EditAddress)component);
                        editBuilder.CloseComponent();
                    }));
                    addressBuilder.CloseComponent();
                }));
                bodyBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
