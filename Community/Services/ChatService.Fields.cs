/*
 * Holds the repository ChatService works through, given once by dependency injection.
 */
using Community.Data;

namespace Community.Services
{
    public partial class ChatService
    {
        private readonly CommunityRepository _repository;

        public ChatService(CommunityRepository repository)
        {
            _repository = repository;
        }
    }
}
