/*
 * Code-behind for the group detail page: it keeps only the group id received as a component
 * parameter and hands every page action to GroupPage, which holds the page state and does the
 * work. OnInitializedAsync loads the group into GroupPage for GroupId. Each handler below passes
 * its arguments through unchanged and returns whatever GroupPage returns, adding no logic of its
 * own.
 */
using Community.MC;
using Community.Models;
using System;
using Directory = System.IO.Directory;
using System.IO;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace Community.Pages
{
    /// <summary>
    /// Логика страницы подробного просмотра группы
    /// </summary>
    public partial class GroupDetail
    {
        /// <summary>
        /// Идентификатор группы
        /// </summary>
        [Parameter]
        public int GroupId
        {
            // Blazor assigns this from the route or the parent component before OnInitializedAsync
            // runs.
            get;
            set;
        }

        /// <summary>
        /// Метод, вызываемый при инициализации страницы.  
        /// Получает данные о группе и загружает видимые для пользователя посты
        /// </summary>
        // ReSharper disable once RedundantOverriddenMember
        protected override async Task OnInitializedAsync()
        {
            // Blazor runs this once per component instance, so if GroupId changes while the page
            // stays alive, the group is not loaded again for the new id.
            await GroupPage.OnInitializedAsync(GroupId);
        }

        /// <summary>
        /// The boolean comes straight from GroupPage; this wrapper neither checks nor alters it,
        /// and the same holds for every other Task&lt;bool&gt; handler below.
        /// </summary>
        private async Task<bool> AddMember(string memberId)
        {
            return await GroupPage.AddMember(memberId);
        }

        private async Task<bool> AddPost(int postId)
        {
            return await GroupPage.AddPost(postId);
        }

        private async Task<bool> AddEvent(int eventId)
        {
            return await GroupPage.AddEvent(eventId);
        }

        private async Task<bool> AddQuestionnaire(int questionnaireId)
        {
            return await GroupPage.AddQuestionnaire(questionnaireId);
        }

        private async Task<bool> DeleteEvent(int eventId)
        {
            return await GroupPage.DeleteEvent(eventId);
        }

        private async Task<bool> DeleteQuestionnaire(int questionnaireId)
        {
            return await GroupPage.DeleteQuestionnaire(questionnaireId);
        }

        private async Task<bool> DeletePost(int postId)
        {
            return await GroupPage.DeletePost(postId);
        }

        private async Task<bool> DeleteComment(int commentId)
        {
            return await GroupPage.DeleteComment(commentId);
        }

        /// <summary>
        /// Unlike DeleteMember, this returns no result, so its caller gets no success flag back
        /// from the removal.
        /// </summary>
        private async Task DeleteModerator(string moderatorId)
        {
            await GroupPage.DeleteModerator(moderatorId);
        }

        private async Task<bool> DeleteMember(string memberId)
        {
            return await GroupPage.DeleteMember(memberId);
        }

        /// <summary>
        /// Forwards to GroupPage.Pin, while unpin below forwards to GroupPage.UnpinPost.
        /// </summary>
        private async Task<bool> pin(int postId)
        {
            return await GroupPage.Pin(postId);
        }

        private async Task<bool> unpin(int postId)
        {
            return await GroupPage.UnpinPost(postId);
        }

        /// <summary>
        /// The whole event args are passed on, so GroupPage reads the chosen files itself;
        /// ChangeAds and ChangeOptionFiles follow the same pattern.
        /// </summary>
        private async Task ChangeMainFiles(InputFileChangeEventArgs e)
        {
            await GroupPage.ChangeMainFiles(e);
        }

        private async Task ChangeAds(InputFileChangeEventArgs e)
        {
            await GroupPage.ChangeAds(e);
        }

        private async Task ChangeOptionFiles(InputFileChangeEventArgs e)
        {
            await GroupPage.ChangeOptionFiles(e);
        }

        /// <summary>
        /// Post reactions take a post id and a ReactionType; the comment variants below take a
        /// comment id with the same type.
        /// </summary>
        private async Task PutReaction(int postId, ReactionType type)
        {
            await GroupPage.PutReaction(postId, type);
        }

        private async Task RemoveReaction(int postId, ReactionType type)
        {
            await GroupPage.RemoveReaction(postId, type);
        }

        private async Task PutCommentReaction(int commentId, ReactionType type)
        {
            await GroupPage.PutCommentReaction(commentId, type);
        }

        private async Task RemoveCommentReaction(int commentId, ReactionType type)
        {
            await GroupPage.RemoveCommentReaction(commentId, type);
        }

        /// <summary>
        /// A vote is identified by the option id alone; no post or questionnaire id is passed with
        /// it.
        /// </summary>
        private async Task PutVote(int optionId)
        {
            await GroupPage.PutVote(optionId);
        }

        private async Task RemoveVote(int optionId)
        {
            await GroupPage.RemoveVote(optionId);
        }
    }
}
