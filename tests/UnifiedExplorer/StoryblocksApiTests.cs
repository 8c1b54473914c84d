using CalsaVel.Lordedor.Storyblocks;
using CalsaVel.Lordedor.Storyblocks.Request;
using CalsaVel.Lordedor.Storyblocks.Request.Licensing;
using Xunit;

namespace CalsaVel.Tests.UnifiedExplorer;

public class StoryblocksApiTests : IClassFixture<StoryblocksServerFixture>
{
    private readonly StoryblocksServerFixture _fixture;

    public StoryblocksApiTests(StoryblocksServerFixture fixture) => _fixture = fixture;

    private static async Task<(T Response, ErrorResponse Error)> Run<T>(ResponseHandler<T> handler)
    {
        T response = default;
        ErrorResponse error = null;
        handler.OnSuccess += r => response = r;
        handler.OnError += e => error = e;
        await handler.Evaluate();
        return (response, error);
    }

    [Fact]
    public async Task VideoSearch_AppliesFiltersAndPages()
    {
        var api = _fixture.CreateApi();

        var (released, error) = await Run(api.ExecuteRequest(new VideoSearch
        {
            Keywords = "Sunset", HasModelReleased = true, Page = 2, ResultsPerPage = 1, Extended = SearchExtends.DownloadFormats,
        }));
        Assert.Null(error);
        Assert.Equal(2, released.TotalResults);
        var item = Assert.Single(released.Results);
        Assert.Equal(1006, item.ID);
        Assert.Equal("Family picnic at sunset", item.Title);
        Assert.Equal(1080, item.DownloadFormats["MP4"]["_1080p"].Resolution);
        Assert.True(item.DownloadFormats["MP4"]["_1080p"].FileSizeBytes > 0);
        Assert.Equal(2, item.PreviewUrls.Count);

        var (editorial, _) = await Run(api.ExecuteRequest(new VideoSearch { Keywords = "sunset", IsEditorial = true }));
        Assert.Equal(new long?[] { 1004 }, editorial.Results.Select(r => r.ID));

        var (commercial, _) = await Run(api.ExecuteRequest(new VideoSearch { Keywords = "sunset", IsEditorial = false }));
        Assert.DoesNotContain(commercial.Results, r => r.ID == 1004);
        Assert.Empty(commercial.Results[0].DownloadFormats);
    }

    [Fact]
    public async Task AudioSearch_FiltersByContentType()
    {
        var api = _fixture.CreateApi();

        var (effects, error) = await Run(api.ExecuteRequest(new AudioSearch
        {
            Keywords = "beach", ContentType = AudioSearch.GetContentTypeNameFor(AudioContentType.SoundEffects),
            ResultsPerPage = 1, Extended = SearchExtends.DownloadFormats,
        }));
        Assert.Null(error);
        Assert.Equal(2, effects.TotalResults);
        Assert.Equal(2003, Assert.Single(effects.Results).ID);
        Assert.Equal(new[] { "MP3", "WAV" }, effects.Results[0].DownloadFormats.Keys.OrderBy(k => k));

        var (all, _) = await Run(api.ExecuteRequest(new AudioSearch
        {
            Keywords = "beach", ContentType = AudioSearch.GetContentTypeNameFor(AudioContentType.All),
        }));
        Assert.Equal(3, all.TotalResults);
    }

    [Fact]
    public async Task Downloads_GiveOneUrlPerFormat()
    {
        var api = _fixture.CreateApi();

        var (video, error) = await Run(api.ExecuteRequest(new VideoDownload { ItemId = 1001 }));
        Assert.Null(error);
        Assert.Equal(new[] { "_1080p", "_720p" }, video["MP4"].Keys.OrderBy(k => k));
        Assert.EndsWith(".mov", video["MOV"]["_1080p"]);

        var (audio, _) = await Run(api.ExecuteRequest(new AudioDownload { ItemId = 2003 }));
        Assert.EndsWith(".wav", audio["WAV"]);
        Assert.NotEqual(audio["WAV"], audio["MP3"]);
    }

    [Fact]
    public async Task Errors_ReachOnError()
    {
        var wrongKey = _fixture.CreateApi(new AccountKeys { PublicKey = StoryblocksServerFixture.Keys.PublicKey, PrivateKey = "wrong" });
        var (response, error) = await Run(wrongKey.ExecuteRequest(new VideoSearch { Keywords = "sunset" }));
        Assert.Null(response);
        Assert.Equal(401, error.StatusCode);
        Assert.Contains("HMAC", error.Message);

        var (missing, notFound) = await Run(_fixture.CreateApi().ExecuteRequest(new AudioDownload { ItemId = 42 }));
        Assert.Null(missing);
        Assert.Equal(404, notFound.StatusCode);
    }
}
