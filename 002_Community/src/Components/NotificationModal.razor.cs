/*
 * Clears all of the user's notifications through _notificationService when the modal first
 * initializes and again whenever Open is called, while ClearNotification removes a single
 * notification by its id.
 */
namespace Community.Components;

using Community.Models;
using Community.Services;
using Microsoft.AspNetCore.Components;
using System;
using System.Net.Http;
using System.Threading.Tasks;


public partial class NotificationModal : ComponentBase
{
    [Parameter]
    public EventCallback OnClose { get; set; }
    protected override async Task OnInitializedAsync()
    {
        await _notificationService.ClearAllNotificationsAsync();
        await base.OnInitializedAsync();
    }
    private async Task ClearNotification(int notificationId)
    {
        await _notificationService.ClearNotificationAsync(notificationId);
    }
    /// <summary>
    /// OnInitializedAsync runs only once per instance, so reopening an instance that already exists
    /// relies on this method to clear notifications again.
    /// </summary>
    public async Task Open()
    {
        await _notificationService.ClearAllNotificationsAsync();
    }
}
