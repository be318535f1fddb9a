/*
 * Account profile for the signed-in user, combining identity, a subscription plan with expiry, and
 * the billing data needed for payment. Plan logic centres on PlanType: its getter falls back to
 * "Free" once a paid plan has expired. IsEligibleForPro reads that getter, so expiry takes effect
 * without the stored value being rewritten. The other computed properties derive display text and
 * checks from the plain fields on each read and store nothing.
 */
using System;
using System.Text.RegularExpressions;

namespace ALDADOR.Core.Models
{
    public class UserProfile
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string FullName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string Profession { get; set; } = string.Empty;
        public string? AvatarUrl { get; set; } // Google/GitHub avatar
        public string? AvatarImagePath { get; set; } // Caminho temporário fixo local em cache

        /// <summary>
        /// The raw stored plan; reading PlanType can report a different value than this holds.
        /// </summary>
        private string _planType = "Free";
        public string PlanType
        {
            get
            {
                // Only an expired Pro or Premium plan is downgraded, matched case-insensitively.
                // For example, a stored "pro" with an expiry of yesterday reads as "Free", while
                // any other plan name, or a plan with no expiry date, is returned exactly as
                // stored.
                if (PlanExpiresAt.HasValue && PlanExpiresAt.Value < DateTime.UtcNow)
                {
                    if (_planType.Equals("Pro", StringComparison.OrdinalIgnoreCase) || _planType.Equals("Premium", StringComparison.OrdinalIgnoreCase))
                    {
                        return "Free";
                    }
                }
                return _planType;
            }
            // Null is stored as "Free", so the getter never returns null.
            set => _planType = value ?? "Free";
        }

        public bool IsAuthenticated { get; set; } = false;

        /// <summary>
        /// Goes through the PlanType getter, so an expired paid plan is not eligible.
        /// </summary>
        public bool IsEligibleForPro => PlanType.Equals("Pro", StringComparison.OrdinalIgnoreCase) || PlanType.Equals("Premium", StringComparison.OrdinalIgnoreCase);
        
        // Plan Expiration properties
        public DateTime? PlanExpiresAt { get; set; }
        public bool IsRecurring { get; set; } = false;
        public string? ScheduledDowngradePlan { get; set; } // Plano agendado para o fim do ciclo
        public DateTime? DowngradeEffectiveDate { get; set; } // Data de efetivação do agendamento

        public int RemainingDays
        {
            get
            {
                if (!PlanExpiresAt.HasValue) return 0;
                var diff = PlanExpiresAt.Value - DateTime.UtcNow;
                // Partial days round up: 1.2 days left gives 2. A time at or past expiry, or no
                // expiry date, gives 0.
                return diff.TotalDays > 0 ? (int)Math.Ceiling(diff.TotalDays) : 0;
            }
        }

        // Campos obrigatórios Mercado Pago
        public string CpfCnpj { get; set; } = string.Empty;
        public string PostalCode { get; set; } = string.Empty;
        public string Street { get; set; } = string.Empty;
        public string AddressNumber { get; set; } = string.Empty;
        public string Complement { get; set; } = string.Empty;
        public string Neighborhood { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
        public string State { get; set; } = string.Empty;
        public string LastPaymentMethod { get; set; } = "PIX"; // Persistência da última forma de pagamento

        public string MaskedCpfCnpj
        {
            get
            {
                if (string.IsNullOrWhiteSpace(CpfCnpj)) return "Não cadastrado";
                
                // Remove qualquer caractere não numérico
                string cleanDigits = Regex.Replace(CpfCnpj, @"\D", "");
                
                // Only digits are counted, so "123.456.789-01" has 11 and becomes
                // "123.***.***-01"; a 14-digit number keeps its first two and last two digits. Any
                // other digit count falls back to the raw text, not the digits: text longer than 5
                // characters shows its first 3 and last 2 around "***", and text of 5 or fewer
                // characters is returned unmasked.
                if (cleanDigits.Length == 11)
                {
                    return $"{cleanDigits.Substring(0, 3)}.***.***-{cleanDigits.Substring(9, 2)}";
                }
                else if (cleanDigits.Length == 14)
                {
                    return $"{cleanDigits.Substring(0, 2)}.***.***/****-{cleanDigits.Substring(12, 2)}";
                }
                else
                {
                    // Se não for CPF/CNPJ puro, aplica fallback
                    return CpfCnpj.Length > 5 
                        ? $"{CpfCnpj.Substring(0, 3)}***{CpfCnpj.Substring(CpfCnpj.Length - 2)}" 
                        : CpfCnpj;
                }
            }
        }

        /// <summary>
        /// Requires the tax ID, phone, street, city and state to be non-blank. Postal code, number,
        /// complement and neighbourhood are not checked.
        /// </summary>
        public bool IsBillingProfileComplete =>
            !string.IsNullOrWhiteSpace(CpfCnpj) &&
            !string.IsNullOrWhiteSpace(Phone) &&
            !string.IsNullOrWhiteSpace(Street) &&
            !string.IsNullOrWhiteSpace(City) &&
            !string.IsNullOrWhiteSpace(State);

        public string FirstName
        {
            get
            {
                if (string.IsNullOrWhiteSpace(FullName)) return "Projetista";
                // Splits on single spaces after trimming, so "A B" gives "A". A blank name gives
                // the default label instead.
                var parts = FullName.Trim().Split(' ');
                return parts.Length > 0 ? parts[0] : "Projetista";
            }
        }

        /// <summary>
        /// True when either a cached local image path or a remote avatar URL is set.
        /// </summary>
        public bool HasCustomAvatar => !string.IsNullOrWhiteSpace(AvatarImagePath) || !string.IsNullOrWhiteSpace(AvatarUrl);
    }
}
