/*
 * Shows a post's details and loads its comments both when the component initializes and whenever
 * its parameters are set with a non-null PostId.
 */
namespace Community.Components;
using Community.Models;
using Community.Services;
using Microsoft.AspNetCore.Components;
using System;
using System.Net.Http;
using System.Threading.Tasks;

public partial class PostDetailModal : ComponentBase
{
    [Parameter]
    public int? PostId { get; set; }

    [Parameter]
    public EventCallback<object> OnClose { get; set; }

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        LoadComments();
    }

    protected override async Task OnParametersSetAsync()
    {
        // This runs after every parameter update, including the first one. At initialization
        // LoadComments is called even when PostId is null, but here it is called only when PostId
        // has a value.
        if (PostId.HasValue) // Check if PostId is not null
        {
            LoadComments();
        }

        await base.OnParametersSetAsync();
    }
}
