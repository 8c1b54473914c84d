using CalsaVel.Lordedor.Storyblocks;
using CalsaVel.Lordedor.Storyblocks.Request.Licensing;
using CalsaVel.Tests.SoldaRia.TextToSpeech;

namespace CalsaVel.Tests.UnifiedExplorer;

/// <summary>
/// Runs the Storyblocks stand-in on a free loopback port for the tests of one class.
/// </summary>
public sealed class StoryblocksServerFixture : IDisposable
{
    public static readonly AccountKeys Keys = new() { PublicKey = "test-public", PrivateKey = "test-private", UserId = "user", ProjectId = "project" };

    public StoryblocksServerFixture()
    {
        Server = new StoryblocksServer.Server(TtsServerFixture.FreePort(), Keys.PublicKey, Keys.PrivateKey);
        Server.Start();
    }

    public StoryblocksServer.Server Server { get; }

    public StoryblocksApi CreateApi(AccountKeys keys = null) => new(Server.BaseUrl, keys ?? Keys);

    public void Dispose() => Server.Dispose();
}
