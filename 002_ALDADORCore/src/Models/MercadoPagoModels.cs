/*
 * Request and result shapes for the payment gateway. Each result pairs a Success flag with payload
 * fields that are filled on success and an ErrorMessage that is filled on failure.
 * CardPaymentRequest carries the card data going out. No type here talks to the network; the
 * status helpers only read the Status string already stored.
 */
using System;
using System.Net.Http;
using System.Text.Json;

namespace ALDADOR.Core.Models
{
    /// <summary>
    /// Resultado da criação de um pagamento PIX no Mercado Pago.
    /// </summary>
    public class PixPaymentResult
    {
        /// <summary>
        /// Success and ErrorMessage are independent properties with nothing linking them, so
        /// callers check Success before trusting PaymentId or the code fields.
        /// </summary>
        public bool Success { get; set; }
        public long PaymentId { get; set; }
        public string TransactionId { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string StatusDetail { get; set; } = string.Empty;
        /// <summary>
        /// QrCode, QrCodeBase64, TicketUrl and ErrorMessage have no initializer. They stay null
        /// rather than empty until set, unlike the string.Empty fields above.
        /// </summary>
        public string QrCode { get; set; }
        public string QrCodeBase64 { get; set; }
        public string TicketUrl { get; set; }
        /// <summary>
        /// Null when no expiry has been set.
        /// </summary>
        public DateTime? DateOfExpiration { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Resultado da consulta de status de um pagamento Mercado Pago.
    /// </summary>
    public class PaymentStatusResult
    {
        public bool Success { get; set; }
        public long PaymentId { get; set; }
        public string TransactionId { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string StatusDetail { get; set; } = string.Empty;
        public string ErrorMessage { get; set; }

        /// <summary>
        /// The comparison ignores case, so "APPROVED" and "approved" both count. An empty or
        /// unrecognised Status leaves all four flags false.
        /// </summary>
        public bool IsApproved => string.Equals(Status, "approved", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Both gateway statuses "pending" and "in_process" report as pending.
        /// </summary>
        public bool IsPending => string.Equals(Status, "pending", StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(Status, "in_process", StringComparison.OrdinalIgnoreCase);
        public bool IsRejected => string.Equals(Status, "rejected", StringComparison.OrdinalIgnoreCase);
        public bool IsCancelled => string.Equals(Status, "cancelled", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Dados do cartão para criar um pagamento via Mercado Pago.
    /// </summary>
    public class CardPaymentRequest
    {
        public decimal Amount { get; set; }
        public string CardNumber { get; set; } = string.Empty;
        public string CardholderName { get; set; } = string.Empty;
        public string ExpirationMonth { get; set; } = string.Empty;  // MM
        public string ExpirationYear { get; set; } = string.Empty;   // YYYY
        public string SecurityCode { get; set; } = string.Empty;     // CVV
        /// <summary>
        /// The identification type defaults to the value shown, and Installments defaults to 1. A
        /// request filled with only card data therefore still carries both.
        /// </summary>
        public string IdentificationType { get; set; } = "CPF";
        public string IdentificationNumber { get; set; } = string.Empty;
        public int Installments { get; set; } = 1;
        public string Description { get; set; } = string.Empty;
        public string PayerEmail { get; set; } = string.Empty;
    }

    /// <summary>
    /// Resultado da criação de pagamento com cartão.
    /// </summary>
    public class CardPaymentResult
    {
        public bool Success { get; set; }
        public long PaymentId { get; set; }
        public string Status { get; set; } = string.Empty;
        public string StatusDetail { get; set; } = string.Empty;
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Only approval is exposed here, so any other Status, pending included, reads as false.
        /// </summary>
        public bool IsApproved => string.Equals(Status, "approved", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resultado da criação de uma preferência de checkout (link externo) no Mercado Pago.
    /// </summary>
    public class MercadoPagoPreferenceResult
    {
        /// <summary>
        /// Unlike the other results, this one has no payment id. The checkout is tracked through
        /// PreferenceId and ExternalReference instead.
        /// </summary>
        public bool Success { get; set; }
        public string TransactionId { get; set; } = string.Empty;
        public string PreferenceId { get; set; } = string.Empty;
        public string InitPoint { get; set; } = string.Empty;        // URL de produção
        public string SandboxInitPoint { get; set; } = string.Empty; // URL de sandbox
        public string ExternalReference { get; set; } = string.Empty;
        public string ErrorMessage { get; set; }
    }
}
