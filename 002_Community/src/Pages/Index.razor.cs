/*
 * Code-behind for the main page: every handler passes its arguments to indexPage, which holds the
 * page state and does the work. The only logic here is building the filter used for the initial
 * load.
 */
using Community.MC;
using Microsoft.AspNetCore.Components.Forms;
using Community.Models;
using System;
using Directory = System.IO.Directory;
using System.IO;
using Microsoft.AspNetCore.Mvc;

namespace Community.Pages
{
    /// <summary>
    /// Логика главной страницы
    /// </summary>
    public partial class Index
    {
        /// <summary>
        /// Метод, вызываемый при инициализации страницы.  
        /// Создает авторизованного пользователя и получает необходимые данные, связанные с ним
        /// </summary>
        // ReSharper disable once RedundantOverriddenMember
        protected override async Task OnInitializedAsync()
        {
            // A new default-constructed FilterDTO is built on each initialization, so the first
            // load starts from a filter with no values set by this page.
            FilterDTO tags = new FilterDTO();
            // Search and ResetSearch later go through indexPage without any filter argument.
            await indexPage.OnAllInitialized(tags);
        }

        /// <summary>
        /// The whole event args are passed on, so indexPage reads the chosen files itself;
        /// ClearFiles takes no argument.
        /// </summary>
        private async Task ChangeFiles(InputFileChangeEventArgs e)
        {
            await indexPage.ChangeFiles(e);
        }

        private async Task ClearFiles()
        {
            await indexPage.ClearFiles();
        }

        /// <summary>
        /// Only the post id is passed; indexPage decides what showing a hidden post involves.
        /// </summary>
        private async Task ShowHiddenPost(int postId)
        {
            await indexPage.ShowHiddenPost(postId);
        }

        private async Task Search()
        {
            await indexPage.Search();
        }

        private async Task ResetSearch()
        { 
            await indexPage.ResetSearch();
        }

        /// <summary>
        /// Post reactions take a post id and a ReactionType; the comment variants below take a
        /// comment id with the same type.
        /// </summary>
        private async Task PutReaction(int postId, ReactionType type)
        {
            await indexPage.PutReaction(postId, type);
        }

        private async Task RemoveReaction(int postId, ReactionType type)
        {
            await indexPage.RemoveReaction(postId, type);
        }

        private async Task PutCommentReaction(int commentId, ReactionType type)
        {
            await indexPage.PutCommentReaction(commentId, type);
        }

        private async Task RemoveCommentReaction(int commentId, ReactionType type)
        {
            await indexPage.RemoveCommentReaction(commentId, type);
        }

        /// <summary>
        /// A vote is identified by the option id alone; no post id is passed with it.
        /// </summary>
        private async Task PutVote(int optionId)
        {
            await indexPage.PutVote(optionId);
        }

        private async Task RemoveVote(int optionId)
        {
            await indexPage.RemoveVote(optionId);
        }
    }
}
