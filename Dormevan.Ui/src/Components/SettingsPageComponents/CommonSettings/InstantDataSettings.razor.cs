/*
 * Edits the instant data read interval of the cascaded common settings view model through an HTML
 * time input. The input binds a DateTime, so the component keeps a local DateTime mirror whose
 * setter writes its time of day back to the view model's TimeSpan. OnParametersSet refreshes the
 * mirror from the view model each time the parent cascades a value.
 */
using System;
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Dormevan.Ui.Components.SettingsPageComponents.SettingsContainers;
using Dormevan.Ui.Extensions.Converters;
using Dormevan.Ui.ViewModels.SettingsViewModel;

namespace Dormevan.Ui.Components.SettingsPageComponents.CommonSettings
{
    public class InstantDataSettings : ComponentBase
    {
        /// <summary>
        /// An ancestor CascadingValue has to supply this. Both the setter and InitLocalBindings
        /// dereference it.
        /// </summary>
        [CascadingParameter]
        public CommonSettingsViewModel CommonSettingsViewModel { get; set; }

        private DateTime _minInstantReadInterval;
        private DateTime MinInstantReadInterval
        {
            get => _minInstantReadInterval;
            set
            {
                _minInstantReadInterval = value;
                // Only TimeOfDay is kept, and the date part is dropped. For example, a picked
                // value of 00:05:30 stores a TimeSpan of 5 minutes 30 seconds, and the stored
                // value always stays under 24 hours.
                CommonSettingsViewModel.MinInstantDataReadInterval = value.TimeOfDay;
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "row mb-3");
            __builder.AddMarkupContent(2, "<label class=\"col-sm-4 col-form-label\" for=\"instantInterval\">Интервал чтения</label>\r\n    ");
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "col-sm-8");
            __builder.OpenElement(5, "input");
            __builder.AddAttribute(6, "type", "time");
            __builder.AddAttribute(7, "class", "form-control");
            // A step of 1 lets the browser edit seconds, which matches the HH:mm:ss format used
            // for display and parsing.
            __builder.AddAttribute(8, "step", "1");
            __builder.AddAttribute(9, "id", "instantInterval");
            __builder.AddAttribute(10, "value", BindConverter.FormatValue(MinInstantReadInterval, "HH:mm:ss", CultureInfo.InvariantCulture));
            // The binder parses the input with HH:mm:ss in the invariant culture and assigns
            // through the property setter. For example, "00:10:15" updates both the mirror and the
            // view model to 10 minutes 15 seconds.
            __builder.AddAttribute<ChangeEventArgs>(11, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime newValue) => MinInstantReadInterval = newValue, MinInstantReadInterval, "HH:mm:ss", CultureInfo.InvariantCulture));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.AddMarkupContent(12, "\r\n        ");
            __builder.OpenComponent<ValidationMessage<TimeSpan>>(13);
            // The expression targets the view model property rather than the local DateTime, so
            // messages that validation records for that field appear here.
            __builder.AddAttribute(14, "For", (Expression<Func<TimeSpan>>)(() => CommonSettingsViewModel.MinInstantDataReadInterval));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        protected override void OnParametersSet() =>
            InitLocalBindings();

        /// <summary>
        /// Assigning through the property setter also writes the value back to the view model, so
        /// it is normalized to a time of day on every parameter set.
        /// </summary>
        private void InitLocalBindings() =>
            MinInstantReadInterval = CommonSettingsViewModel.MinInstantDataReadInterval
                .ConvertTimeSpanToDateTime();
    }
}
