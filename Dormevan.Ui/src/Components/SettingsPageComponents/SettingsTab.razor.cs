using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Dormevan.Ui.Components.SettingsPageComponents
{
    /// <summary>
    /// Hosts a set of SettingsTabPage children and shows a nav list with one button per registered
    /// page. Only the active page's content is visible.
    /// </summary>
    public class SettingsTab : ComponentBase
    {
        [Parameter]
        public RenderFragment? ChildContent { get; set; }
        /// <summary>
        /// Pages add themselves here from their OnInitialized, in the order they initialize. The
        /// list is never cleared, so the nav buttons follow that order.
        /// </summary>
        private List<SettingsTabPage> _settingsPages = new();
        
        /// <summary>
        /// Stays null until the first page registers. Clicking a nav button changes it afterwards.
        /// </summary>
        public SettingsTabPage ActivePage { get; set; }

        /// <summary>
        /// Only the first registration picks the active page, so the earliest-initialized page
        /// shows by default. StateHasChanged is needed because registration happens during child
        /// initialization, after this component has already rendered an empty nav.
        /// </summary>
        public void AddPage(SettingsTabPage page)
        {
            _settingsPages.Add(page);

            if (_settingsPages.Count == 1)
            {
                ActivePage = page;
            }

            StateHasChanged();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The tab cascades itself to its descendants, which is how each SettingsTabPage
            // receives its Parent without an explicit parameter.
            builder.OpenComponent<CascadingValue<SettingsTab>>(0);
            builder.AddAttribute(1, "Value", this);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(tabBuilder =>
            {
                tabBuilder.OpenElement(3, "div");
                tabBuilder.AddAttribute(4, "class", "row g-sm-3");
                tabBuilder.OpenElement(5, "div");
                // The nav column is hidden below the md breakpoint, so on small screens only the
                // active page is shown.
                tabBuilder.AddAttribute(6, "class", "col-md-4 d-none d-md-block");
                tabBuilder.OpenElement(7, "div");
                tabBuilder.AddAttribute(8, "class", "card border-bottom card-shadow");
                tabBuilder.OpenElement(9, "div");
                tabBuilder.AddAttribute(10, "class", "card-body");
                tabBuilder.OpenElement(11, "nav");
                tabBuilder.AddAttribute(12, "class", "nav flex-column nav-pills gy-md-4");

                foreach (var settingPage in _settingsPages)
                {
                    tabBuilder.OpenElement(13, "button");
                    tabBuilder.AddAttribute(14, "class", "nav-item nav-link text-start mb-2 " + (settingPage == ActivePage ? "active" : ""));
                    // The handler's receiver is this, so the tab re-renders after the click, and
                    // each page then compares itself with the new ActivePage.
                    tabBuilder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ActivePage = settingPage));
                    tabBuilder.AddContent(16, settingPage.Text);
                    tabBuilder.CloseElement();
                }

                tabBuilder.CloseElement();
                tabBuilder.CloseElement();
                tabBuilder.CloseElement();
                tabBuilder.CloseElement();

                tabBuilder.OpenElement(17, "div");
                tabBuilder.AddAttribute(18, "class", "col-md-8");
                tabBuilder.OpenElement(19, "div");
                tabBuilder.AddAttribute(20, "class", "card border-bottom card-shadow");
                // All pages are rendered inside this card, but each page outputs content only when
                // it is active.
                tabBuilder.AddContent(21, ChildContent);
                tabBuilder.CloseElement();
                tabBuilder.CloseElement();
                tabBuilder.CloseElement();
            }));
            builder.CloseComponent();
        }
    }
}
