/*
 * Renders page navigation for the device table and reports the chosen page to the parent through
 * SelectedPageChangedCallback. Each time parameters are set, the link list is rebuilt from
 * MetaData: a previous link, numbered links within Spread pages of the current page, and a next
 * link. BuildRenderTree draws those links and sends each click to OnSelectedPageChanged. That
 * method ignores the current page and disabled links, writes the new page into the shared MetaData
 * object, then invokes the callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Dormevan.Ui.ViewModels.OpcStateViewModels;

namespace Dormevan.Ui.Components.OpcStatePageComponents;

public class Pagination : ComponentBase
{
    private List<PagingLinkViewModel> _links;

    [Parameter, EditorRequired]
    public EventCallback<int> SelectedPageChangedCallback { get; set; }

    [Parameter, EditorRequired]
    public DevicesMetaData MetaData { get; set; }

    [Parameter]
    public int Spread { get; set; } = 2;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "aria-label", "Page Navigation");

        builder.OpenElement(2, "ul");
        builder.AddAttribute(3, "class", "pagination justify-content-end");

        foreach (var link in _links)
        {
            var itemClass = "page-item \r\n                disable-user-select\r\n                "
                            + (link.IsEnabled ? string.Empty : "disabled")
                            + "\r\n                "
                            + (link.IsActive ? "active" : string.Empty);

            builder.OpenElement(4, "li");
            builder.AddAttribute(5, "class", itemClass);
            builder.AddAttribute(6, "style", "cursor:pointer;");
            builder.AddAttribute(7, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSelectedPageChanged(link)));

            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "page-link");
            builder.AddAttribute(10, "href", "#");
            builder.AddContent(11, link.Text);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        CreatePaginationLinks();
    }

    private void CreatePaginationLinks()
    {
        _links = new List<PagingLinkViewModel>();

        // The previous link targets CurrentPage - 1, is enabled only when MetaData reports a
        // previous page, and is never marked active.
        _links.Add(new PagingLinkViewModel(MetaData.CurrentPage - 1, MetaData.HasPreviousPage, "пред.", false));

        for (var i = 1; i <= MetaData.TotalPages; i++)
        {
            // With CurrentPage 5, Spread 2 and TotalPages 10, pages 3 to 7 are added; with
            // CurrentPage 1, only pages 1 to 3 are added, because the loop starts at 1.
            if (i >= MetaData.CurrentPage - Spread && i <= MetaData.CurrentPage + Spread)
            {
                _links.Add(new PagingLinkViewModel(i, true, i.ToString(), MetaData.CurrentPage == i));
            }
        }

        _links.Add(new PagingLinkViewModel(MetaData.CurrentPage + 1, MetaData.HasNextPage, "след.", false));
    }

    private async Task OnSelectedPageChanged(PagingLinkViewModel link)
    {
        // Clicks on the active page, or on a previous/next link that is disabled, return without
        // notifying the parent.
        if (link.Page == MetaData.CurrentPage || !link.IsEnabled)
        {
            return;
        }

        // This changes the parent's MetaData instance itself, so it already holds the new page
        // when the callback runs.
        MetaData.CurrentPage = link.Page;
        await SelectedPageChangedCallback.InvokeAsync(link.Page);
    }
}
