/*
 * Tests the services that keep their state in local files rather than on the backend: the
 * notification centre, plan-expiry reminders, sound settings, the theme and the asset identity
 * helpers. Persistence is checked by building a second instance, which must read back what the
 * first one saved. The files and singletons are shared across tests, so each test first clears or
 * resets what earlier runs may have left. It empties the trash, saves default sound settings, or
 * resets the theme at the end.
 */
using System.Security.Cryptography;
using System.Text;
using ALDADOR.Core.Enums;
using ALDADOR.Core.Models;
using ALDADOR.Core.Security;
using ALDADOR.Core.Services;
using AldaDor.AdmRfa.Services;
using Xunit;

namespace ALDADOR.Tests;

/// <summary>Jobs that run on local files only: notifications, reminders, sounds, themes, identity.</summary>
public class CoreLocalTests
{
    [Fact]
    public void NotificationsCentre_KeepsInboxAndTrashAcrossReload()
    {
        // Emptying the trash, moving everything into it and emptying it again leaves both lists
        // empty, whatever earlier tests stored.
        var service = new NotificationService();
        service.EmptyTrash();
        service.MoveAllToTrash();
        service.EmptyTrash();
        int changes = 0;
        // The handler is subscribed only after the clean-up, so the count covers just the steps
        // below.
        service.NotificationsChanged += (s, e) => changes++;

        var first = new NotificationItem { Title = "Um", Timestamp = DateTime.Now.AddMinutes(-5) };
        service.AddNotification(first);
        // An update notification gets the Update category, the download_update action and the
        // download URL as its payload.
        service.AddUpdateAvailableNotification(new UpdateInfo { DisplayVersion = "V 1.40", DownloadUrl = "https://host/u.zip" });
        Assert.Equal(2, service.UnreadCount);
        // Index 0 is the update notification; first was stamped five minutes back and comes after
        // it.
        var update = service.GetNotifications()[0];
        Assert.Equal((NotificationCategory.Update, "download_update", "https://host/u.zip"), (update.Category, update.ActionType, update.ActionPayload));

        service.MarkAsRead(first.Id);
        Assert.Equal(1, service.UnreadCount);
        service.MoveToTrash(first.Id);
        // Moving an item to the trash takes it out of the inbox list.
        Assert.Equal((1, 1), (service.GetNotifications().Count, service.TrashCount));

        // A new instance reads what was saved, so the trash survives a restart.
        var reloaded = new NotificationService();
        Assert.Equal(first.Id, Assert.Single(reloaded.GetTrashNotifications()).Id);
        reloaded.RestoreFromTrash(first.Id);
        // The restored item goes back into the inbox, still after the more recent update.
        Assert.Equal(new[] { update.Id, first.Id }, reloaded.GetNotifications().Select(n => n.Id));
        reloaded.MoveAllToTrash();
        reloaded.EmptyTrash();
        Assert.Empty(reloaded.GetNotifications());
        Assert.Equal(0, new NotificationService().TrashCount);
        // Four changes are counted, all on the first instance: two adds, one mark-as-read and one
        // move to trash. Nothing is subscribed on the reloaded instance.
        Assert.Equal(4, changes);
    }

    [Fact]
    public void SubscriptionReminders_OncePerExpiry_AndNoneWithoutExpiry()
    {
        var service = new NotificationService();
        // The inbox is cleared so that the counts below see only reminders.
        service.MoveAllToTrash();
        var ending = new UserProfile { PlanType = "Pro", PlanExpiresAt = DateTime.UtcNow.AddDays(3) };
        var expired = new UserProfile { PlanType = "Premium", PlanExpiresAt = DateTime.UtcNow.AddDays(-1) };
        var farAway = new UserProfile { PlanType = "Pro", PlanExpiresAt = DateTime.UtcNow.AddDays(30) };

        // Calling twice for the same expiry, then with null, with no expiry and with an expiry
        // thirty days away, adds only the one reminder.
        service.CheckSubscriptionExpirationReminders(ending);
        service.CheckSubscriptionExpirationReminders(ending);
        service.CheckSubscriptionExpirationReminders(null);
        service.CheckSubscriptionExpirationReminders(new UserProfile { PlanType = "Pro" });
        service.CheckSubscriptionExpirationReminders(farAway);
        var reminder = Assert.Single(service.GetNotifications());
        Assert.Equal((NotificationCategory.Billing, "open_subscription"), (reminder.Category, reminder.ActionType));

        // A profile whose expiry is in the past reads back as Free even though it was set to
        // Premium.
        Assert.Equal("Free", expired.PlanType);
        // An expired plan still gets a reminder of its own, which makes two.
        service.CheckSubscriptionExpirationReminders(expired);
        Assert.Equal(2, service.GetNotifications().Count);
    }

    [Fact]
    public void SoundSettings_MasterGatesCategories_AndSurviveReload()
    {
        var service = SoundSettingsService.Instance;
        // Settings are reset to defaults first, because the SoundSettingsService singleton keeps
        // its settings between tests.
        service.SaveSettings(new SoundSettings());
        service.UpdateCategory(SoundNotificationCategory.Billing, false);
        Assert.False(service.IsCategoryEnabled(SoundNotificationCategory.Billing));
        Assert.True(service.IsCategoryEnabled(SoundNotificationCategory.NewFamily));
        Assert.True(service.IsCategoryEnabled(SoundNotificationCategory.PluginConnected));

        // Other works as a group switch: turning it off also silences MaterialUpdated.
        service.UpdateCategory(SoundNotificationCategory.Other, false);
        Assert.False(service.IsCategoryEnabled(SoundNotificationCategory.MaterialUpdated));

        // Master off gates every category, Master included, but it leaves each category's own flag
        // alone. The reload below shows this, with FamilyLoaded still true.
        service.UpdateCategory(SoundNotificationCategory.Master, false);
        Assert.All(Enum.GetValues<SoundNotificationCategory>(), c => Assert.False(service.IsCategoryEnabled(c)));

        var reloaded = new SoundSettingsService();
        Assert.False(reloaded.Settings.MasterEnabled);
        Assert.False(reloaded.Settings.BillingEnabled);
        Assert.True(reloaded.Settings.FamilyLoadedEnabled);
        // The defaults are saved back so later tests start clean.
        service.SaveSettings(new SoundSettings());
    }

    [Fact]
    public void ThemeSettings_PersistChoice_AndResetToDefault()
    {
        ThemeService.Instance.SetTheme(AppTheme.Magma);
        // ThemeService's constructor is not public, so reflection builds a second instance, which
        // reads the saved theme back.
        var reloaded = (ThemeService)Activator.CreateInstance(typeof(ThemeService), nonPublic: true)!;
        Assert.Equal(AppTheme.Magma, reloaded.CurrentTheme);

        ThemeService.Instance.ResetToDefault();
        // Reset returns to Aldador, the default theme.
        Assert.Equal(AppTheme.Aldador, ThemeService.Instance.CurrentTheme);
    }

    [Fact]
    public void IdentityMarkers_AndSignatures()
    {
        string master = VelletroAssetIdentityContract.BuildMasterMarker("A1", "1.0.0");
        // The asset code is matched after trimming, so " A1 " passes. The version must match
        // exactly, so 1.0.1 fails.
        Assert.True(VelletroAssetIdentityContract.ValidateMasterMarker(master, " A1 ", "1.0.0"));
        Assert.False(VelletroAssetIdentityContract.ValidateMasterMarker(master, "A1", "1.0.1"));
        // The distribution marker is the derived hash of the asset code and the distribution id,
        // so a different id fails to validate.
        string distribution = ForensicSignatureVerifier.ComputeDerivedHash("A1", "D9");
        Assert.True(VelletroAssetIdentityContract.IsDistributionMarker(distribution));
        Assert.True(VelletroAssetIdentityContract.ValidateDistributionMarker(distribution, "A1", "D9"));
        Assert.False(VelletroAssetIdentityContract.ValidateDistributionMarker(distribution, "A1", "D8"));

        string payload = ForensicSignatureVerifier.BuildCanonicalString("A1", "1.0.0", "D9", new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc), "fp");
        // The canonical payload joins its fields with pipes, with the timestamp in UTC and a Z
        // suffix.
        Assert.Equal("VELLETRO1|A1|1.0.0|D9|2025-01-02T03:04:05Z|fp", payload);
        // This literal string is rejected as a signature.
        Assert.False(ForensicSignatureVerifier.VerifySignature(payload, "DEV:OFFICIAL_EMITTED"));

        // Fresh 2048-bit keys are used, signing with SHA-256 and PKCS#1 v1.5 padding. The
        // signature must verify only with the signing key's public PEM and only for the exact
        // payload.
        using var key = RSA.Create(2048);
        using var other = RSA.Create(2048);
        string signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        Assert.True(ForensicSignatureVerifier.VerifySignature(payload, signature, key.ExportSubjectPublicKeyInfoPem()));
        Assert.False(ForensicSignatureVerifier.VerifySignature(payload, signature, other.ExportSubjectPublicKeyInfoPem()));
        Assert.False(ForensicSignatureVerifier.VerifySignature(payload + "x", signature, key.ExportSubjectPublicKeyInfoPem()));
    }
}
