/*
 * Renders a search box and a reset button that push the search text into StateSearchFilterService
 * through a ValueDelayer. The oninput binder keeps SearchText current. Each keyup hands that text
 * to the delayer, whose Delayed event sets SearchText and passes it to the filter service on the
 * component's dispatcher. OnInitialized subscribes to the filter and loading services so the
 * component re-renders on either change and sets the loading flag whenever the search text
 * changes. Dispose removes those service handlers.
 */
namespace Dormevan.Ui.Components.OpcStatePageComponents;

using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Dormevan.Ui.Helpers;
using Dormevan.Ui.StateServices;

public class SearchFilter : ComponentBase, IDisposable
{
    private int _delayInterval = 100;
    private ValueDelayer _searchTextValueDelayed;

    [Inject] private StateDataLoadingService StateDataLoadingService { get; set; }
    [Inject] private StateSearchFilterService StateSearchFilterService { get; set; }

    private string SearchText { get; set; } = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "form");
        builder.AddAttribute(1, "class", "d-flex flex-row");

        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "text");
        builder.AddAttribute(4, "id", "filter");
        builder.AddAttribute(5, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnInputHandler));
        builder.AddAttribute(6, "placeholder", "Поиск по названию/сетевому адресу");
        builder.AddAttribute(7, "class", "form-control");
        builder.AddAttribute(8, "style", "font-size: 0.9rem;");
        builder.AddAttribute(9, "Value", BindConverter.FormatValue(SearchText));
        builder.AddAttribute(10, "oninput",
            EventCallback.Factory.CreateBinder(this, value => SearchText = value, SearchText));
        // Tells the renderer that the oninput binder updates Value, so a re-render does not
        // overwrite text the browser already holds.
        builder.SetUpdatesAttributeName("Value");
        builder.CloseElement();

        builder.AddMarkupContent(11, "\r\n    ");

        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "reset");
        builder.AddAttribute(14, "class", "btn btn-sm");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFilter));
        builder.AddMarkupContent(16, "<i class=\"bi bi-x-circle-fill\"></i>");
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        StateSearchFilterService.OnSearchTextValueStateChange += StateHasChanged;
        // Multicast handlers run in the order they were added, so after the re-render each search
        // text change, including one from ClearFilter, marks data as loading.
        StateSearchFilterService.OnSearchTextValueStateChange += StartLoadingSpinner;
        StateDataLoadingService.OnDataLoadingStateChange += StateHasChanged;

        // OnInputHandler uses a null-conditional call, so a keyup before this point is ignored
        // instead of throwing.
        _searchTextValueDelayed = new ValueDelayer(_delayInterval);
        _searchTextValueDelayed.Delayed += OnInputValueDelayed;
    }

    private void ChangeFilter()
    {
        StateSearchFilterService.SetValue(SearchText);
    }

    private void ClearFilter()
    {
        // Clears both the local text and the shared value; the button's reset type also clears the
        // input in the browser.
        SearchText = string.Empty;
        StateSearchFilterService.ClearValue();
    }

    private void OnInputValueDelayed(object sender, string value)
    {
        // InvokeAsync runs the text update and the service call on the component's dispatcher
        // rather than on the thread that raised Delayed.
        InvokeAsync(() =>
        {
            SearchText = value;
            ChangeFilter();
        });
    }

    private void OnInputHandler()
    {
        _searchTextValueDelayed?.Update(SearchText);
    }

    private void StartLoadingSpinner()
    {
        StateDataLoadingService.SetValue(true);
    }

    /// <summary>
    /// Removes the three service handlers added in OnInitialized, so the services stop calling
    /// StateHasChanged on this component after it is gone.
    /// </summary>
    public void Dispose()
    {
        StateSearchFilterService.OnSearchTextValueStateChange -= StateHasChanged;
        StateSearchFilterService.OnSearchTextValueStateChange -= StartLoadingSpinner;
        StateDataLoadingService.OnDataLoadingStateChange -= StateHasChanged;
    }
}
