/*
 * Receipts of the payments the signed-in user completed in the checkout window, kept in a JSON file
 * per user (payment_history_{uid|global}.json) under the roaming application data folder.
 * RecordPayment appends one PaymentTransaction; GetHistory lists them newest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ALDADOR.Core.Models;
using Newtonsoft.Json;

namespace ALDADOR.Core.Services
{
    /// <summary>
    /// Single shared instance. Every call re-reads the file and resolves its path from the session
    /// stored at that moment, so payments are recorded under whichever user is signed in when the
    /// call runs.
    /// </summary>
    public class PaymentHistoryService
    {
        private static readonly Lazy<PaymentHistoryService> _instance = new Lazy<PaymentHistoryService>(() => new PaymentHistoryService());
        public static PaymentHistoryService Instance => _instance.Value;

        /// <summary>
        /// Guards the load, append and write sequence against other threads of this process only.
        /// </summary>
        private readonly object _lock = new object();

        public void RecordPayment(long mercadoPagoPaymentId, string planName, decimal amount, string paymentMethod, string status, string description)
        {
            // Load, append and write run under one lock so that two payments recorded at once
            // cannot both read the same list and drop each other's entry.
            lock (_lock)
            {
                var history = Load();
                // The entry is appended at the end of the list; newest-first order is produced
                // only when the list is read.
                history.Add(new PaymentTransaction
                {
                    MercadoPagoPaymentId = mercadoPagoPaymentId,
                    PlanName = planName,
                    Amount = amount,
                    PaymentMethod = paymentMethod,
                    Status = status,
                    Description = description
                });
                // The whole list is rewritten on each payment. A failed write is caught and the
                // method still returns normally.
                try
                {
                    string path = GetStoragePath();
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.WriteAllText(path, JsonConvert.SerializeObject(history, Formatting.Indented));
                }
                catch (Exception)
                {
                }
            }
        }

        public List<PaymentTransaction> GetHistory()
        {
            lock (_lock)
            {
                // The file holds entries in the order they were recorded; this sorts them by Date,
                // latest first.
                return Load().OrderByDescending(t => t.Date).ToList();
            }
        }

        /// <summary>
        /// A missing file, an unreadable or malformed one, or a file containing JSON null all give
        /// an empty list.
        /// </summary>
        private static List<PaymentTransaction> Load()
        {
            try
            {
                string path = GetStoragePath();
                if (File.Exists(path))
                {
                    return JsonConvert.DeserializeObject<List<PaymentTransaction>>(File.ReadAllText(path)) ?? new List<PaymentTransaction>();
                }
            }
            catch (Exception)
            {
            }
            return new List<PaymentTransaction>();
        }

        private static string GetStoragePath()
        {
            // A null or blank user id maps to "global", so with no stored session the file is
            // payment_history_global.json.
            string? userId = SessionStorageService.LoadSession()?.UserId;
            string safeUserId = string.IsNullOrWhiteSpace(userId) ? "global" : userId;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALDADOR", $"payment_history_{safeUserId}.json");
        }
    }
}
