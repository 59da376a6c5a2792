using Community.MC;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Identity;
using System;
using Directory = System.IO.Directory;
using System.IO;

namespace Community.Pages
{
    /// <summary>
    /// Логика страницы с группами
    /// </summary>
    public partial class Groups
    {
        /// <summary>
        /// Метод, вызываемый при инициализации страницы.  
        /// Создает авторизованного пользователя и получает необходимые данные, связанные с ним
        /// </summary>
        // ReSharper disable once RedundantOverriddenMember
        protected override async Task OnInitializedAsync()
        {
            // Page state lives in GroupsPage; this override exists only to start its loading when
            // the component initializes.
            await GroupsPage.OnInitializedAsync();
        }

        /// <summary>
        /// The mouse event is passed along with the group id, so GroupsPage receives the click
        /// details as well.
        /// </summary>
        private async Task Delete(MouseEventArgs e, int groupId)
        {
            await GroupsPage.Delete(e, groupId);
        }

        private async Task Click(int groupId)
        {
            await GroupsPage.Click(groupId);
        }

        private async Task Search()
        {
            await GroupsPage.Search();
        }

        /// <summary>
        /// Files picked for a new group go straight to GroupsPage, which keeps them until the group
        /// is created.
        /// </summary>
        private async Task ChangeFiles(InputFileChangeEventArgs e)
        {
            await GroupsPage.ChangeFiles(e);
        }
    }
}
