/*
 * Names the two legal texts LegalDocumentWindow can show: the terms of use and the privacy policy.
 */
namespace ALDADOR.UI.Views
{
    public enum LegalDocumentType
    {
        TermsOfUse,
        PrivacyPolicy
    }
}
