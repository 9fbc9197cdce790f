/*
 * Tests the Windows-side licence pieces against a LicenseStore kept in a temporary folder that
 * each fixture instance creates and then deletes on Dispose. StoreFixture supplies that store, a
 * loopback address with nothing listening, and a LicenseClient built over the same store, so the
 * tests read and write the folder the client uses. The cases cover the device hash, per-key
 * encrypted files, sign-out and last-seen bookkeeping, redeem-code parsing that fails before any
 * network call, and the client state derived from what is saved.
 */
using System.Net;
using System.Net.Sockets;
using LicenseKit;
using LicenseKit.Windows;

namespace Security.Tests;

/// <summary>A LicenseStore in a temporary folder, and a LicenseClient over it.</summary>
public class StoreFixture : IDisposable
{
    /// <summary>
    /// The folder is created under the system temp folder with a random name, so each test gets its
    /// own stored values.
    /// </summary>
    protected readonly string Dir = Directory.CreateTempSubdirectory("licensekit-").FullName;
    protected readonly LicenseStore Store;

    public StoreFixture() => Store = new LicenseStore("Security.Tests", Dir);

    public virtual void Dispose() => Directory.Delete(Dir, recursive: true);

    /// <summary>An address on this machine where nothing listens, unless a test starts something there.</summary>
    protected static Uri FreeLoopbackUrl()
    {
        // Port 0 lets the OS pick a free port; the listener is stopped at once so the port is left
        // unbound for the returned URL.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return new Uri($"http://127.0.0.1:{port}/");
    }

    protected LicenseClient Client(Uri server) =>
        new(new LicenseClient.Config("typist", "TYP", server, new byte[32], "Security.Tests"), Store);
}

public class LicenseKitWindowsTests : StoreFixture
{
    // Job 13.
    [Fact]
    public void DeviceHash_is_stable_and_per_product()
    {
        var hash = DeviceIdentity.Hash("typist", Store);
        Assert.Matches("^[0-9a-f]{32}$", hash);
        // Hashing leaves a device.fallback entry in the store as a side effect.
        Assert.NotNull(Store.Get("device.fallback"));
        // A store with another name over the same folder gives the same hash, so the store's name
        // does not change it, while a different product name does.
        Assert.Equal(hash, DeviceIdentity.Hash("typist", new LicenseStore("other", Dir)));
        Assert.NotEqual(hash, DeviceIdentity.Hash("other", Store));
    }

    // Job 14.
    [Fact]
    public void Store_keeps_values_encrypted()
    {
        Store.Set("order.id", "AB23CD");
        Assert.Equal("AB23CD", Store.Get("order.id"));
        // Each key is kept in a file named after it with a .bin suffix, and the plain UTF-8 bytes
        // of the value must not appear in that file.
        Assert.True(File.ReadAllBytes(Path.Combine(Dir, "order.id.bin")).AsSpan().IndexOf("AB23CD"u8) < 0);
        Assert.True(Store.TrySet("order.id", "ZZ23CD"));
        Assert.Equal("ZZ23CD", Store.Get("order.id"));
        Store.Remove("order.id");
        Assert.Null(Store.Get("order.id"));

        // A token file the store did not write reads back as no token rather than throwing.
        File.WriteAllBytes(Path.Combine(Dir, "token.bin"), new byte[40]);
        Assert.Null(Store.Token());
    }

    [Fact]
    public void Store_signs_out_and_records_last_seen()
    {
        Store.SaveToken("t");
        Store.SaveSubject("redeem:x");
        Store.Set("order.code", "C");
        var when = new DateTimeOffset(2026, 5, 1, 8, 0, 0, 900, TimeSpan.Zero);
        Store.RecordLastSeen(when);
        Store.SignOut();
        Assert.Null(Store.Token());
        Assert.Null(Store.Subject());
        Assert.Equal("C", Store.Get("order.code"));
        // SignOut clears the token and subject but keeps order data and the last-seen time, which
        // is kept to whole seconds: 08:00:00.900 reads back as 08:00:00.
        Assert.Equal(when.AddMilliseconds(-900), Store.LastSeen());
    }

    // Job 15.
    [Fact]
    public async Task RedeemCode_is_read_before_any_request()
    {
        var client = Client(FreeLoopbackUrl());
        Assert.Equal("TYP-XXXX-XXXX-XXXX", client.RedeemPlaceholder);
        Assert.Equal(new RedeemCode.Parsed.Valid("ABCD2345WXYZ"), client.ParseRedeemCode(" typ-abcd 2345-wxyz "));
        foreach (var bad in new[] { "", "  - ", "ABC-ABCD-2345-WXYZ", "TYP-ABCD-2345-WXY", "TYP-ABCD-2345-WXYO" })
            Assert.IsType<RedeemCode.Parsed.Invalid>(client.ParseRedeemCode(bad));
        var reason = Assert.IsType<RedeemCode.Parsed.Invalid>(client.ParseRedeemCode("TYP-ABCD-2345-WXY1")).Reason;
        // Nothing listens at the client's address, so IsOffline being false shows the call was
        // refused by local parsing with the same reason, before any request.
        var refused = await Assert.ThrowsAsync<LicenseClient.ServiceException>(() => client.RedeemAsync("TYP-ABCD-2345-WXY1"));
        Assert.Equal(reason, refused.Message);
        Assert.False(refused.IsOffline);
    }

    // Job 16.
    [Fact]
    public void Client_state_on_this_device()
    {
        var client = Client(FreeLoopbackUrl());
        var now = new DateTimeOffset(2026, 5, 1, 8, 0, 0, TimeSpan.Zero);
        client.NoteRun(now);
        // An earlier time does not move LastSeen back; a later one does.
        client.NoteRun(now.AddDays(-1));
        Assert.Equal(now, Store.LastSeen());
        client.NoteRun(now.AddDays(1));
        Assert.Equal(now.AddDays(1), Store.LastSeen());

        Assert.Equal((new LicenseState.None(), null), client.CurrentState(now));
        // A saved token with a subject moves the state off None; under a redeem: subject it gives
        // NeedsRefresh.
        Store.SaveToken("not.signed");
        Store.SaveSubject("redeem:x");
        Assert.True(client.IsRedeemCode);
        Assert.IsType<LicenseState.NeedsRefresh>(client.CurrentState(now).State);
        client.SignOut();
        Assert.Null(client.SavedSubject);
        Assert.IsType<LicenseState.None>(client.CurrentState(now).State);
    }
}
