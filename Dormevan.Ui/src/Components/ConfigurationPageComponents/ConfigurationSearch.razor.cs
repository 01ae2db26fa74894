/*
 * Provides a text filter box that reports its text to the parent through FilterChangeCallback.
 * Each input event copies the box's text into SearchText, and each key release then sends that
 * text to the parent. The reset button empties SearchText and notifies the parent with no text.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Dormevan.Ui.Shared.Search;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Components.ConfigurationPageComponents
{
    public class ConfigurationSearch : ComponentBase
    {
        [CascadingParameter]
        public IEnumerable<DeviceConfigurationViewModel>? DeviceConfigurationItems { get; set; }

        /// <summary>
        /// EditorRequired makes the Razor compiler warn when a parent omits this callback, because
        /// both ChangeFilter and ClearFilter invoke it.
        /// </summary>
        [Parameter, EditorRequired]
        public EventCallback<string> FilterChangeCallback { get; set; }

        private string SearchText { get; set; } = string.Empty;

        private int _delayInterval = 150;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<SearchContainer>(0);
            builder.AddAttribute(1, "ColSize", "col-6");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(3, "form");
                content.AddAttribute(4, "class", "d-flex flex-row");

                content.OpenElement(5, "input");
                content.AddAttribute(6, "type", "text");
                content.AddAttribute(7, "id", "filter");
                // The browser raises input before keyup for a keystroke, so by the time
                // ChangeFilter runs, the binder has already stored the new text in SearchText.
                content.AddAttribute(8, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, ChangeFilter));
                content.AddAttribute(9, "placeholder", "Введите слова для фильтрации");
                content.AddAttribute(10, "class", "form-control");
                content.AddAttribute(11, "Value", BindConverter.FormatValue(SearchText));
                // The binder writes the box's text into SearchText on every input event, and
                // SetUpdatesAttributeName names Value as the attribute that this event keeps in
                // sync.
                content.AddAttribute(12, "oninput", EventCallback.Factory.CreateBinder(this, value => SearchText = value, SearchText));
                content.SetUpdatesAttributeName("Value");
                content.CloseElement();

                content.AddMarkupContent(13, "\r\n        ");

                content.OpenElement(14, "button");
                // A reset button also makes the browser clear the form's input itself, alongside
                // the onclick handler emptying SearchText.
                content.AddAttribute(15, "type", "reset");
                content.AddAttribute(16, "class", "btn btn-sm");
                content.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFilter));
                content.AddMarkupContent(18, "<i class=\"bi bi-x-circle-fill\"></i>");
                content.CloseElement();

                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        private async Task ChangeFilter()
        {
            await FilterChangeCallback.InvokeAsync(SearchText);
        }

        private async Task ClearFilter()
        {
            SearchText = string.Empty;
            // The parameterless InvokeAsync passes default(string), which is null, so the parent
            // gets null rather than an empty string and must treat null as a cleared filter.
            await FilterChangeCallback.InvokeAsync();
        }
    }
}
