/*
 * Maps the app's entities onto the Identity database. It exposes a set per entity and configures
 * relations the property names alone do not settle: group owner, members and moderators, post
 * questionnaires and reactions, notification links, event attendance, and two-user chats.
 */
using Community.Models;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace Community.Data
{
    public class ApplicationDbContext : IdentityDbContext<ApplicationUser>
    {
        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options)
            : base(options)
        {
        }

        /// <summary>
        /// Each property calls Set&lt;T&gt;() on access rather than holding a field.
        /// </summary>
        public DbSet<Group> Groups => Set<Group>();
        public DbSet<Group_Member> Group_Members => Set<Group_Member>();
        public DbSet<Post> Posts => Set<Post>();
        public DbSet<Comment> Comments => Set<Comment>();
        public DbSet<Reaction> Reactions => Set<Reaction>();
        public DbSet<Notification> Notifications => Set<Notification>();
        public DbSet<Questionnaire> Questionnaires => Set<Questionnaire>();
        public DbSet<QuestionnaireOption> QuestionnaireOptions => Set<QuestionnaireOption>();
        public DbSet<QuestionnaireVote> QuestionnaireVotes => Set<QuestionnaireVote>();
        public DbSet<Event> Events => Set<Event>();
        public DbSet<EventAttendance> Event_Attendees => Set<EventAttendance>();
        public DbSet<ChatConversation> ChatConversations => Set<ChatConversation>();
        public DbSet<Message> Messages => Set<Message>();

        protected override void OnModelCreating(ModelBuilder builder)
        {
            base.OnModelCreating(builder);

            builder.Entity<Group>().HasOne(g => g.Owner).WithMany().HasForeignKey(g => g.OwnerId);
            // Membership uses the explicit Group_Member entity, with its own UserId and GroupId
            // foreign keys.
            builder.Entity<Group>().HasMany(g => g.Members).WithMany()
                .UsingEntity<Group_Member>(
                    r => r.HasOne<ApplicationUser>().WithMany().HasForeignKey(m => m.UserId),
                    l => l.HasOne<Group>().WithMany().HasForeignKey(m => m.GroupId));
            // Moderators use an implicit join table, named Group_Moderators here.
            builder.Entity<Group>().HasMany(g => g.Moderators).WithMany()
                .UsingEntity(j => j.ToTable("Group_Moderators"));

            // One-to-one: the foreign key sits on Questionnaire.PostId.
            builder.Entity<Post>().HasOne(p => p.Questionnaire).WithOne()
                .HasForeignKey<Questionnaire>(q => q.PostId);
            // Deleting a post or a comment also deletes its reactions.
            builder.Entity<Post>().HasMany(p => p.Reactions).WithOne()
                .HasForeignKey(r => r.PostId).OnDelete(DeleteBehavior.Cascade);
            builder.Entity<Comment>().HasMany(c => c.Reactions).WithOne()
                .HasForeignKey(r => r.CommentId).OnDelete(DeleteBehavior.Cascade);

            // A notification outlives what it points at.
            builder.Entity<Notification>().HasOne(n => n.Post).WithMany().OnDelete(DeleteBehavior.SetNull);
            builder.Entity<Notification>().HasOne(n => n.Comment).WithMany().OnDelete(DeleteBehavior.SetNull);
            builder.Entity<Notification>().HasOne(n => n.Group).WithMany().OnDelete(DeleteBehavior.SetNull);
            builder.Entity<Notification>().HasOne(n => n.Event).WithMany().OnDelete(DeleteBehavior.SetNull);

            // The composite key allows one attendance row per user per event.
            builder.Entity<EventAttendance>().HasKey(a => new { a.EventId, a.UserId });
            builder.Entity<Event>().HasMany(e => e.Attendees).WithOne().HasForeignKey(a => a.EventId);

            // ChatConversation points at two users, so each navigation is tied to its own key
            // explicitly.
            builder.Entity<ChatConversation>().HasOne(c => c.ApplicationUser).WithMany()
                .HasForeignKey(c => c.ApplicationUserId);
            builder.Entity<ChatConversation>().HasOne(c => c.OtherParticipant).WithMany()
                .HasForeignKey(c => c.OtherParticipantId);
            // Messages reach their conversation through ChatId.
            builder.Entity<ChatConversation>().HasMany(c => c.Messages).WithOne(m => m.ChatConversation)
                .HasForeignKey(m => m.ChatId);
        }
    }
}
