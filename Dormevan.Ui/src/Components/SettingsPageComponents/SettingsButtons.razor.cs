/*
 * Renders a settings form's two action buttons. Save is a plain submit button, so it submits
 * whatever form encloses the component. Cancel is a normal button inside a ToolTip that invokes
 * the parent-supplied ReverseButtonClickedCallback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Dormevan.Ui.Shared;

namespace Dormevan.Ui.Components.SettingsPageComponents
{
    public class SettingsButtons : ComponentBase
    {
        /// <summary>
        /// EditorRequired makes tooling warn when a parent omits this callback. It does not stop
        /// the component from running without it.
        /// </summary>
        [Parameter] 
        [EditorRequired] 
        public EventCallback ReverseButtonClickedCallback { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<button type=\"submit\" class=\"btn btn-primary me-1\">\r\n    Сохранить\r\n</button>\r\n");
            builder.OpenComponent<ToolTip>(1);
            builder.AddAttribute(2, "Text", "Сбрасывает выбранные настройки к состоянию до изменений");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(toolTipBuilder =>
            {
                toolTipBuilder.OpenElement(4, "button");
                toolTipBuilder.AddAttribute(5, "type", "button");
                toolTipBuilder.AddAttribute(6, "class", "btn btn-secondary");
                // The button uses type="button" so that clicking Cancel invokes only the callback
                // and does not also submit the form.
                toolTipBuilder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReverseButtonClickedCallback));
                toolTipBuilder.AddMarkupContent(8, "\r\n        Отменить\r\n    ");
                toolTipBuilder.CloseElement();
            }));
            builder.CloseComponent();
        }
    }
}
