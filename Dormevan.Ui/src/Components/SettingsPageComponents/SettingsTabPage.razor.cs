/*
 * Defines one page of a SettingsTab. The page registers itself with the cascaded parent during
 * initialization and renders its content only while it is the parent's active page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Dormevan.Ui.Components.SettingsPageComponents
{
    public class SettingsTabPage : ComponentBase
    {
        [CascadingParameter]
        public SettingsTab? Parent { get; set; }

        [Parameter]
        public RenderFragment? ChildContent { get; set; }

        [Parameter]
        public string Text { get; set; } = string.Empty;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The comparison is by reference, so only the exact instance stored in ActivePage
            // shows its content.
            if (Parent?.ActivePage == this)
            {
                builder.AddContent(0, ChildContent);
            }
        }

        protected override void OnInitialized()
        {
            // A page placed outside any SettingsTab receives no cascaded parent and fails here,
            // before it can register.
            if (Parent == null)
            {
                throw new ArgumentNullException(nameof(Parent));
            }

            Parent.AddPage(this);
        }
    }
}
