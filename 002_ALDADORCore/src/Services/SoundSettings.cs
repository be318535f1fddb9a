/*
 * Notification sound preferences as stored in sound_settings.json: a master switch and one flag per
 * category. Every flag starts enabled.
 */
namespace ALDADOR.Core.Services
{
    public class SoundSettings
    {
        public bool MasterEnabled { get; set; } = true;
        public bool BillingEnabled { get; set; } = true;
        public bool NewFamilyEnabled { get; set; } = true;
        public bool AnnouncementEnabled { get; set; } = true;
        public bool AuthEnabled { get; set; } = true;
        public bool FamilyLoadedEnabled { get; set; } = true;
        public bool TutorialEnabled { get; set; } = true;
        public bool OtherEnabled { get; set; } = true;
    }
}
