/*
 * The Storyblocks account the requests are signed for: its public and private API keys and the
 * user and project the API bills the use to.
 */
namespace CalsaVel.Lordedor.Storyblocks.Request.Licensing
{
    public class AccountKeys
    {
        public string PublicKey { get; set; }
        public string PrivateKey { get; set; }
        public string UserId { get; set; }
        public string ProjectId { get; set; }
    }
}
