/*
 * Lets a user manage the moderators of the group identified by GroupId, adding and removing them
 * through _groupMemberService. The moderator list is loaded when the component initializes and
 * reloaded after every successful change, so it always reflects what the service returns. Each
 * outcome is written to Message and MessageType, which this component sets itself even though they
 * are parameters. Closing the modal and typing a search term are passed up to the parent through
 * its callbacks, while FilteredMembers is supplied by the parent.
 */
namespace Community.Components;

using Community.Models;
using Community.Services;
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

[Route("/moderator-management/{GroupId:int}")]
public partial class ModeratorManagementModal: ComponentBase
{
    [Parameter]
    public int GroupId { get; set; }
    [Parameter]
    public string GroupOwnerId { get; set; }
    [Parameter]
    public string Message { get; set; }
    [Parameter]
    public string MessageType { get; set; }
    [Parameter]
    public List<ApplicationUser> Moderators { get; set; }
    [Parameter]
    public List<ApplicationUser> FilteredMembers { get; set; }
    [Parameter]
    public EventCallback OnCloseCallback { get; set; }
    [Parameter]
    public EventCallback<string> OnAddModeratorCallback { get; set; }
    [Parameter]
    public EventCallback<string> OnRemoveModeratorCallback { get; set; }
    [Parameter]
    public EventCallback<ChangeEventArgs> OnSearchTermChangedCallback { get; set; }
   
    [Parameter]
    public EventCallback OnClearMessageCallback { get; set; }
    protected override async Task OnInitializedAsync()
    {
        await GetModerators();
    }
    private async Task AddModerator(string userId)
    {
        // Both catch blocks do the same thing and show the exception text as an error. On failure
        // the list is not reloaded, so it keeps what was last fetched.
        try
        {
            // Add the moderator
            await _groupMemberService.AddModeratorToGroup(GroupId, userId);
            Message = "Moderator Added!";
            MessageType = "success";
            // The list is fetched again so that the newly added user appears without the parent
            // having to supply it.
            await GetModerators();
        }
        catch (HttpRequestException e)
        {
            Message = e.Message;
            MessageType = "error";
        }
        catch (Exception e)
        {
            Message = e.Message;
            MessageType = "error";
        }
    }
    private async Task RemoveModerator(string userId)
    {
        try
        {
            // Remove the moderator
            await _groupMemberService.RemoveModeratorFromGroup(GroupId, userId);
            Message = "Moderator Removed!";
            MessageType = "success";
            await GetModerators();
        }
        catch (HttpRequestException e)
        {
            Message = e.Message;
            MessageType = "error";
        }
        catch (Exception e)
        {
            Message = e.Message;
            MessageType = "error";
        }
       
    }
    /// <summary>
    /// Replaces the whole Moderators list with a fresh copy from the service and then requests a
    /// render; it runs at initialization and after every successful add or remove.
    /// </summary>
    private async Task GetModerators()
    {
        Moderators = await _groupMemberService.GetAllModerators(GroupId);
        StateHasChanged();
    }
    private async Task CloseModal()
    {
        // If the parent bound no close handler, closing does nothing.
        if (OnCloseCallback.HasDelegate)
            await OnCloseCallback.InvokeAsync();
    }
    private async Task Rerender()
    {
        // InvokeAsync runs StateHasChanged on the renderer's synchronization context, so Rerender
        // can be called from code that runs outside the component's dispatcher.
        await InvokeAsync(StateHasChanged);
    }
    private async Task Searchterm(ChangeEventArgs e)
    {
        // Only forwards the change event, and the parent answers by updating FilteredMembers.
        if(OnSearchTermChangedCallback.HasDelegate)
            await OnSearchTermChangedCallback.InvokeAsync(e);
    }
}
