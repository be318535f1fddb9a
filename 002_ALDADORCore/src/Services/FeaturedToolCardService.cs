/*
 * The featured tool card of the Tools page: the newest active row of the backend's
 * featured_tool_cards table. CurrentCard is never null; it starts as FeaturedToolCard.CreateDefault()
 * and keeps the last card fetched when a refresh fails. RefreshCardAsync raises CardChanged when
 * the card changed and returns the current card.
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
    public class FeaturedToolCardService
    {
        private static readonly Lazy<FeaturedToolCardService> _instance = new Lazy<FeaturedToolCardService>(() => new FeaturedToolCardService());
        public static FeaturedToolCardService Instance => _instance.Value;

        private static readonly HttpClient HttpClient = new HttpClient();

        public event EventHandler? CardChanged;

        public FeaturedToolCard CurrentCard { get; private set; } = FeaturedToolCard.CreateDefault();

        public async Task<FeaturedToolCard> RefreshCardAsync()
        {
            try
            {
                var url = $"{SupabaseConfig.Url}/rest/v1/featured_tool_cards?select=*&is_active=eq.true&order=updated_at.desc&limit=1";
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("apikey", SupabaseConfig.AnonKey);

                using var response = await HttpClient.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    var card = JsonConvert.DeserializeObject<List<FeaturedToolCard>>(await response.Content.ReadAsStringAsync())?.FirstOrDefault();
                    if (card != null && (card.Id != CurrentCard.Id || card.UpdatedAt != CurrentCard.UpdatedAt))
                    {
                        CurrentCard = card;
                        CardChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
            catch (Exception)
            {
            }
            return CurrentCard;
        }
    }
}
