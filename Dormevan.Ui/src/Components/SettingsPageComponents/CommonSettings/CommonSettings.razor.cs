/*
 * Renders the common settings form. It loads a view model from the injected settings service and
 * shares it with three collapsible child sections through a cascading value. On a valid submit it
 * saves the model back. InitPage runs on initialization, on every parameter set and on the revert
 * button. Each run fetches a new view model and builds a new EditContext around it, so the form,
 * its validator and the cascaded children all move to the replaced object together. If a save
 * throws InvalidOperationException, a flag makes later renders show an error alert above the
 * sections.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Dormevan.Ui.Extensions.Converters;
using Dormevan.Ui.Services.Interfaces;
using Dormevan.Ui.ViewModels.SettingsViewModel;
using EditContext = Microsoft.AspNetCore.Components.Forms.EditContext;

namespace Dormevan.Ui.Components.SettingsPageComponents.CommonSettings
{
    public class CommonSettings : ComponentBase, ISettingsComponent
    {
        /// <summary>
        /// The form is bound through this EditContext rather than a Model parameter. Replacing it
        /// in InitPage drops the field and validation state of earlier edits.
        /// </summary>
        private EditContext _editContext;
        /// <summary>
        /// Only the catch block in SaveSettings sets this, and the render body reads it to decide
        /// whether the danger alert appears.
        /// </summary>
        private bool _isAlertError;

        [Inject]
        private ISettingsService SettingsService { get; set; }

        /// <summary>
        /// Starts as an empty instance so the cascading value and the children have a non-null
        /// object before LoadSettings replaces it.
        /// </summary>
        private CommonSettingsViewModel CommonSettingsViewModel { get; set; } = new();

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.EditForm>(0);
            __builder.AddAttribute(1, "EditContext", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.Forms.EditContext>(_editContext));
            // SaveSettings runs only after the EditContext validates without errors. That includes
            // the rules added by the validator component placed in the form body.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Forms.EditContext>(2, "OnValidSubmit", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Forms.EditContext>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Forms.EditContext>(this, new Action(SaveSettings))));
            __builder.AddAttribute(3, "ChildContent", (RenderFragment<EditContext>)((context) => (RenderTreeBuilder __builder2) =>
            {
                __builder2.OpenComponent<global::Dormevan.Ui.Components.SettingsPageComponents.SettingsContainers.SettingGroupContainer>(4);
                __builder2.AddAttribute(5, "Body", (RenderFragment)((__builder3) =>
                {
                    // The alert sits inside the group body, above the collapsible sections, and
                    // appears on any render after a failed save.
                    if (_isAlertError)
                    {
                        __builder3.OpenComponent<global::Dormevan.Ui.Shared.AlertMessage>(6);
                        __builder3.AddAttribute(7, "Css", "alert-danger");
                        __builder3.AddAttribute(8, "Title", "Внимание!");
                        __builder3.AddAttribute(9, "BodyText", "Произошла ошибка при общих настроек. Попробуйте еще раз");
                        __builder3.CloseComponent();
                    }
                    // The current view model cascades to the three child sections, which read it
                    // as a cascading parameter, as InstantDataSettings does. Because LoadSettings
                    // swaps the instance, children get the new reference on the next render and
                    // rerun their OnParametersSet.
                    __builder3.OpenComponent<global::Microsoft.AspNetCore.Components.CascadingValue<global::Dormevan.Ui.ViewModels.SettingsViewModel.CommonSettingsViewModel>>(10);
                    __builder3.AddAttribute(11, "Value", CommonSettingsViewModel);
                    __builder3.AddAttribute(12, "ChildContent", (RenderFragment)((__builder4) =>
                    {
                        __builder4.OpenComponent<global::Dormevan.Ui.Shared.CollapseComponent.Collapse>(13);
                        __builder4.AddAttribute(14, "Title", "Настройка архивных данных");
                        __builder4.AddAttribute(15, "ChildContent", (RenderFragment)((__builder5) =>
                        {
                            __builder5.OpenComponent<global::Dormevan.Ui.Components.SettingsPageComponents.CommonSettings.ArchiveDataSettings>(16);
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(17, "\r\n\r\n            ");
                        __builder4.OpenComponent<global::Dormevan.Ui.Shared.CollapseComponent.Collapse>(18);
                        __builder4.AddAttribute(19, "Title", "Настройки чтения мгновенных данных");
                        __builder4.AddAttribute(20, "ChildContent", (RenderFragment)((__builder5) =>
                        {
                            __builder5.OpenComponent<global::Dormevan.Ui.Components.SettingsPageComponents.CommonSettings.InstantDataSettings>(21);
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(22, "\r\n\r\n            ");
                        __builder4.OpenComponent<global::Dormevan.Ui.Shared.CollapseComponent.Collapse>(23);
                        __builder4.AddAttribute(24, "Title", "Режим главного сервера");
                        __builder4.AddAttribute(25, "ChildContent", (RenderFragment)((__builder5) =>
                        {
                            __builder5.OpenComponent<global::Dormevan.Ui.Components.SettingsPageComponents.CommonSettings.MainServerSettings>(26);
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(27, "\r\n        ");
                    // The validator component sits inside the EditForm, so it works against the
                    // form's EditContext and its rules decide whether OnValidSubmit fires.
                    __builder3.OpenComponent<global::vNext.BlazorComponents.FluentValidation.FluentValidationValidator>(28);
                    __builder3.CloseComponent();
                }
                ));
                __builder2.AddAttribute(29, "Footer", (RenderFragment)((__builder3) =>
                {
                    __builder3.OpenComponent<global::Dormevan.Ui.Components.SettingsPageComponents.SettingsButtons>(30);
                    // The revert button calls ReverseSettings, which discards unsaved edits by
                    // reloading from the service.
                    __builder3.AddAttribute(31, "ReverseButtonClickedCallback", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new Action(ReverseSettings))));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
        protected override void OnInitialized()
        {
            InitPage();
        }

        /// <summary>
        /// OnInitialized and OnParametersSet both run before the first render, so settings load
        /// twice at startup. Any later parameter update from the parent also reloads them and drops
        /// unsaved edits.
        /// </summary>
        protected override void OnParametersSet()
        {
            InitPage();
        }
        
        private void InitPage()
        {
            // Loading has to come first, because the EditContext is tied to whatever instance
            // exists when it is constructed. Reversing the order would validate the discarded
            // object.
            LoadSettings();

            //EditContext класс для валидации формы
            _editContext = new EditContext(CommonSettingsViewModel);
            // A field CSS class provider replaces the default valid and invalid class names that
            // the form inputs receive.
            _editContext.SetFieldCssClassProvider(new Validators.CssBootstrapValidatorProvider());
        }

        /// <summary>
        /// The whole object is replaced rather than updated field by field. Other holders of the
        /// old reference see the new one only after the cascading value re-renders.
        /// </summary>
        public void LoadSettings() =>
            CommonSettingsViewModel = SettingsService.GetCommonSettings();

        /// <summary>
        /// Only InvalidOperationException is caught and turned into the alert flag. Any other
        /// exception from the service propagates out of the submit handler.
        /// </summary>
        public void SaveSettings()
        {
            try
            {
                SettingsService.SaveCommonSettings(CommonSettingsViewModel);
            }
            catch (InvalidOperationException)
            {
                _isAlertError = true;
            }
        }

        /// <summary>
        /// Reverting reuses InitPage. The fresh model and new EditContext restore the stored values
        /// and clear all validation messages together.
        /// </summary>
        public void ReverseSettings() =>
            InitPage();
    }
}
