/*
 * Tests the update check against a feed served from a local loopback server, as well as the
 * Ed25519 signature check. The constructor points the feed environment variable at the server, and
 * each test sets the JSON the server returns. Dispose restores the variable and the skipped-build
 * setting. Both are process-wide, so the class joins a shared xUnit collection, and its tests do
 * not run alongside other members of that collection.
 */
using System.Text;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using ZalreBex.Desktop.Services;

namespace ZalreBex.Desktop.Tests;

[Collection(ProcessStateCollection.Name)]
public sealed class UpdateServiceTests : IDisposable
{
    private readonly LoopbackServer server = new();
    /// <summary>
    /// Saved when the test starts so Dispose can put back whatever the shared setting held.
    /// </summary>
    private readonly int savedSkip = AppSettings.Shared.SkippedUpdateBuild;
    private string feed = "";

    public UpdateServiceTests()
    {
        // The feed is read on each request, so a Serve call made after construction still takes
        // effect.
        server.Answer = _ => Encoding.UTF8.GetBytes(feed);
        Environment.SetEnvironmentVariable("ZALREBEX_UPDATE_FEED", server.Prefix + "appcast.json");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ZALREBEX_UPDATE_FEED", TestData.NoServer);
        AppSettings.Shared.SkippedUpdateBuild = savedSkip;
        server.Dispose();
    }

    /// <summary>
    /// The default plain-http loopback URL is accepted, since the skipped-build test is offered
    /// that build. The signature string is only compared, never verified.
    /// </summary>
    private void Serve(int build, string url = "http://127.0.0.1:1/setup.exe", bool withSignature = true) =>
        feed = $"{{\"version\": \"9.9.9\", \"build\": {build}, \"url\": \"{url}\", \"length\": 3"
            + (withSignature ? ", \"edSignature\": \"c2ln\"}" : "}");

    [Fact]
    public async Task AFeedMissingAFieldIsRejected()
    {
        // The build is newer, yet a feed without edSignature throws instead of being ignored.
        Serve(AppInfo.Build + 1, withSignature: false);
        await Assert.ThrowsAsync<InvalidDataException>(() => new UpdateService().CheckAsync(true));
    }

    [Fact]
    public async Task TheRunningBuildOrOlderIsNotOffered()
    {
        // A build equal to AppInfo.Build is not newer, so no update is offered.
        Serve(AppInfo.Build);
        Assert.Null(await new UpdateService().CheckAsync(true));
    }

    [Fact]
    public async Task ASkippedBuildIsOfferedOnlyWhenTheUserAsks()
    {
        Serve(AppInfo.Build + 1);
        AppSettings.Shared.SkippedUpdateBuild = AppInfo.Build + 1;
        var service = new UpdateService();

        // A check with false honours the skipped build. Passing true offers that build anyway.
        Assert.Null(await service.CheckAsync(false));
        var offered = await service.CheckAsync(true);
        Assert.Equal(AppInfo.Build + 1, offered?.Build);
        Assert.Equal("c2ln", offered?.EdSignature);
    }

    [Fact]
    public async Task AnOfferedBuildMustDownloadOverHttps()
    {
        // Plain http to a host other than loopback is rejected outright.
        Serve(AppInfo.Build + 1, url: "http://updates.example/setup.exe");
        await Assert.ThrowsAsync<InvalidDataException>(() => new UpdateService().CheckAsync(true));
    }

    [Fact]
    public void SignaturesAreCheckedAgainstTheKey()
    {
        // A fresh key pair is generated on each run, so no key is stored in the test.
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        var payload = Encoding.UTF8.GetBytes("installer bytes");
        var signer = new Ed25519Signer();
        signer.Init(true, pair.Private);
        signer.BlockUpdate(payload, 0, payload.Length);
        var signature = Convert.ToBase64String(signer.GenerateSignature());
        var key = Convert.ToBase64String(((Ed25519PublicKeyParameters)pair.Public).GetEncoded());

        Assert.True(UpdateService.SignatureIsValid(payload, signature, key));
        var changed = (byte[])payload.Clone();
        changed[0] ^= 1;
        // One flipped bit in the payload is enough to fail.
        Assert.False(UpdateService.SignatureIsValid(changed, signature, key));
        // A signature that is not Base64, or a truncated key, gives false rather than throwing.
        Assert.False(UpdateService.SignatureIsValid(payload, "not base64!", key));
        Assert.False(UpdateService.SignatureIsValid(payload, signature, key[..^4]));
        // No key is embedded in a build without one, so even a good signature is refused.
        Assert.False(UpdateService.SignatureIsValid(payload, signature));
    }
}
