/*
 * PostService keeps the context factory rather than a context, so each operation can open its own
 * short-lived ApplicationDbContext.
 */
using Community.Data;
using Microsoft.EntityFrameworkCore;

namespace Community.Services
{
    public partial class PostService
    {
        private readonly IDbContextFactory<ApplicationDbContext> _contextFactory;

        public PostService(IDbContextFactory<ApplicationDbContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }
    }
}
