/*
 * Record of one plan payment. Each new instance gets a fresh Guid Id and the local-clock time from
 * DateTime.Now, plus defaults for plan, amount 19.90, method and status that hold until
 * overwritten.
 */
using System;

namespace ALDADOR.Core.Models
{
    public class PaymentTransaction
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public long MercadoPagoPaymentId { get; set; } // Id numérico do pagamento no Mercado Pago
        public DateTime Date { get; set; } = DateTime.Now;
        public string PlanName { get; set; } = "BIM Pro";
        public decimal Amount { get; set; } = 19.90m;
        public string PaymentMethod { get; set; } = "PIX";
        public string Status { get; set; } = "Aprovado";
        public string Description { get; set; } = string.Empty;
    }
}
