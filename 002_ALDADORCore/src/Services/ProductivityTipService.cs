/*
 * The productivity tip shown on the home page: the newest active row of the backend's
 * productivity_tips table, kept in memory. RefreshTipAsync fetches it and raises TipChanged when
 * it differs from the cached one; on failure the cached tip (possibly null) stays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ALDADOR.Core.Models;
using Newtonsoft.Json;

namespace ALDADOR.Core.Services
{
    public class ProductivityTipService
    {
        private static readonly Lazy<ProductivityTipService> _instance = new Lazy<ProductivityTipService>(() => new ProductivityTipService());
        public static ProductivityTipService Instance => _instance.Value;

        private static readonly HttpClient HttpClient = new HttpClient();

        public event EventHandler? TipChanged;

        public ProductivityTip? CurrentTip { get; private set; }

        public async Task RefreshTipAsync()
        {
            try
            {
                var url = $"{SupabaseConfig.Url}/rest/v1/productivity_tips?select=*&is_active=eq.true&order=updated_at.desc&limit=1";
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("apikey", SupabaseConfig.AnonKey);

                using var response = await HttpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode) return;

                var tip = JsonConvert.DeserializeObject<List<ProductivityTip>>(await response.Content.ReadAsStringAsync())?.FirstOrDefault();
                if (tip == null) return;
                if (CurrentTip != null && CurrentTip.Id == tip.Id && CurrentTip.UpdatedAt == tip.UpdatedAt) return;

                CurrentTip = tip;
                TipChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception)
            {
            }
        }
    }
}
