/*
 * Drives the add-in's main docked page. The constructor records the instance in Current and
 * subscribes to theme, profile, sign-in, catalog, favorites, purchases, tip, card, work-time and
 * personal-library events. It then applies the initial theme, greeting and sign-in layout. Most
 * service events are queued onto the page's dispatcher before anything is redrawn. On Loaded it
 * applies any pending update, starts the catalog watcher, resolves sign-in (trying auto-login
 * first) and loads the family catalog. It then starts background update and ticket checks.
 * UpdateAuthLayout is the single switch between the sign-in view and the tabbed home.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using ALDADOR.Core;
using ALDADOR.Core.Enums;
using ALDADOR.Core.Models;
using ALDADOR.Core.Services;
using ALDADOR.Core.Services.PersonalLibrary;
using ALDADOR.UI.Services;
using ALDADOR.UI.Utils;

namespace ALDADOR.UI.Views
{
    public partial class MainDockablePageView : System.Windows.Controls.Page
    {
        /// <summary>
        /// Each construction overwrites this, so it always points at the most recently created
        /// page.
        /// </summary>
        public static MainDockablePageView Current { get; private set; }
        /// <summary>
        /// Reset to Home in UpdateAuthLayout whenever sign-in succeeds.
        /// </summary>
        private string _activeTab = "Home";
        private string _recoveryEmail;
        private string _recoveryAccessToken;
        /// <summary>
        /// Countdown for the recovery flow in seconds; 120 is two minutes.
        /// </summary>
        private int _recoverySecondsRemaining = 120;
        private System.Windows.Threading.DispatcherTimer _recoveryTimer;
        private string _selectedFilter = "Recentes";
        private string _expandedTextureId = null;
        private string _selectedPersonalCategory = "Todas";

        private string _currentSearchFilter;
        private bool _isLoadingMore = false;
        private bool _isPersonalLibraryMode = false;
        private bool _hasMoreItems = true;
        private const int PageSize = 20;
        private System.Windows.Threading.DispatcherTimer _searchDebounceTimer;
        /// <summary>
        /// Case-insensitive, so category names that differ only in letter case count as one
        /// selection.
        /// </summary>
        private readonly HashSet<string> _selectedCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private System.Windows.Threading.DispatcherTimer _bannerTimer;
        private int _currentSlideIndex = 0;
        /// <summary>
        /// Set right after InitializeComponent, once the named controls exist.
        /// </summary>
        private bool _isViewLoaded = false;

        private bool _isBannerTransitioning = false;

        private double _lastAdjustedWidth = 0;

        private List<BimTexture> _cachedTextures = new List<BimTexture>();
        private string _selectedTextureCategory = "Todos";
        private string _selectedTextureFavSubFilter = "FavAll";

        /// <summary>
        /// Last family catalog loaded; OnProfileChanged redraws the cards from this copy without
        /// fetching the catalog again.
        /// </summary>
        private List<BimFamily> _cachedFamiliesCatalog = new List<BimFamily>();

        private string _activeChromaSubTab = "Standard";
        private bool _isChromaTabsMode = false;
        private ChromaTabsRule _ruleSelectingColor = null;

        private string _activeNexClockSubTab = "Overview";
        private bool _isNexClockMode = false;
        private bool _isHeroGoalsMode = false;

        public MainDockablePageView()
        {
            // Assigned before InitializeComponent, so Current is already set while the XAML is
            // built.
            Current = this;
            InitializeComponent();
            _isViewLoaded = true;

            // Handlers are attached before the first theme, greeting and layout calls below, so
            // any change raised after this point still reaches the page.
            ThemeService.Instance.ThemeChanged += OnThemeChanged;
            ThemeService.Instance.CustomColorsChanged += OnCustomColorsChanged; UserService.Instance.ProfileChanged += OnProfileChanged;
            UserService.Instance.AuthStateChanged += OnAuthStateChanged;

            Loaded += MainDockablePageView_Loaded;

            // The first render uses whatever state the services already hold: a session signed in
            // earlier shows the home at once, otherwise the sign-in form appears.
            ApplyCurrentTheme();
            UpdateGreeting(UserService.Instance.CurrentUser);
            UpdateAuthLayout(UserService.Instance.IsLoggedIn);
            NotificationService.Instance.NotificationsChanged += OnNotificationsChanged;
            UpdateNotificationBadge();
            // A catalog change reloads the whole family catalog; BeginInvoke queues the async
            // reload on the UI thread without waiting for it to finish.
            FamilyCatalogWatcherService.Instance.CatalogChanged += (s, cat) =>
            {
                this.Dispatcher.BeginInvoke(new Action(async () =>
                {
                    await LoadFamiliesCatalogAsync();
                }));
            };

            // Favorites and purchases both change how family cards look, so either one redraws the
            // filtered catalog; material favorites only redraw the texture grid.
            FavoritesService.Instance.FavoritesChanged += (s, e) =>
            {
                this.Dispatcher.BeginInvoke(new Action(() => {
                    RenderFilteredCatalog();
                }));
            };
            FavoritesService.Instance.MaterialFavoritesChanged += (s, e) =>
            {
                this.Dispatcher.BeginInvoke(new Action(() => {
                    RenderTexturesGrid();
                }));
            };
            PurchasesService.Instance.PurchasesChanged += (s, e) =>
            {
                this.Dispatcher.BeginInvoke(new Action(() => {
                    RenderFilteredCatalog();
                }));
            };

            ProductivityTipService.Instance.TipChanged += (s, e) =>
            {
                this.Dispatcher.BeginInvoke(new Action(() => {
                    UpdateProductivityTipUI(ProductivityTipService.Instance.CurrentTip);
                }));
            };

            FeaturedToolCardService.Instance.CardChanged += (s, e) =>
            {
                this.Dispatcher.BeginInvoke(new Action(() => {
                    UpdateFeaturedToolCardUI(FeaturedToolCardService.Instance.CurrentCard);
                }));
            };

            ChromaTabsService.Instance.ConfigChanged += (s, e) =>
            {
                this.Dispatcher.BeginInvoke(new Action(() => {
                    LoadChromaTabsUI();
                }));
            };

            NexClockTracker.Instance.Initialize();
            // The footer stats refresh on every tick; the detailed panel refreshes only while
            // _isNexClockMode is set, so hidden views do no work.
            NexClockTracker.Instance.StatusTicked += (s, e) =>
            {
                UpdateFooterNexClockLiveStats();
                if (_isNexClockMode)
                {
                    UpdateNexClockLiveStats();
                }
            };

            // A data update rebuilds the full panel, through the dispatcher, only in tracking
            // mode; config changes below refresh just the footer.
            NexClockService.Instance.DataUpdated += (s, e) =>
            {
                UpdateFooterNexClockLiveStats();
                if (_isNexClockMode)
                {
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        LoadNexClockUI();
                    }));
                }
            };
            NexClockService.Instance.ConfigChanged += (s, e) =>
            {
                UpdateFooterNexClockLiveStats();
            };

            PersonalLibraryService.Instance.LibraryChanged += OnPersonalLibraryStateChanged;
            PersonalLibraryService.Instance.SyncStatusChanged += OnPersonalLibrarySyncStatusChanged;
            // The library UI is drawn once here, then again on each library or sync-status event.
            UpdatePersonalLibraryUI();

            // Handle smart placement callback
            PopupAdvancedFilters.CustomPopupPlacementCallback = PlaceFilterPopup;

            // Becoming visible while signed in always returns to Home, so reopening the pane
            // resets the selected tab.
            this.IsVisibleChanged += (s, e) =>
            {
                if ((bool)e.NewValue && UserService.Instance.IsLoggedIn)
                {
                    SwitchTab("Home");
                }
            };
        }

        private async void MainDockablePageView_Loaded(object sender, RoutedEventArgs e)
        {
            TxtVersionAuth.Text = AldadorInfo.DisplayVersion;
            TxtVersionMain.Text = AldadorInfo.DisplayVersion;

            // A pending update is applied before the rest of the page starts, and the version
            // labels are written again after it.
            if (UpdateService.Instance.HasPendingUpdate())
            {
                UpdateService.Instance.ApplyPendingUpdate();
                TxtVersionAuth.Text = AldadorInfo.DisplayVersion;
                TxtVersionMain.Text = AldadorInfo.DisplayVersion;
            }

            InitializeHomeBannerCarousel();
            UpdateProductivityTipUI(ProductivityTipService.Instance.CurrentTip);
            // The cached tip is shown at once; the refresh is not awaited, so loading continues,
            // and the TipChanged handler redraws the tip if it changes later.
            ProductivityTipService.Instance.RefreshTipAsync();

            LoadFeaturedToolCardAsync();

            InitColorPickerPalette();
            UpdateFooterNexClockLiveStats();

            // Purchases and the catalog watcher start before sign-in is resolved, so they are
            // running even while the sign-in form is shown.
            PurchasesService.Instance.InitializeForCurrentUser();
            FamilyCatalogWatcherService.Instance.Start();

            // Awaited so that the layout is chosen before the catalog loads.
            await CheckAuthenticationAsync();

            await LoadFamiliesCatalogAsync();

            // The update check runs on the thread pool, and Dispatcher.Invoke adds the
            // notification on the UI thread. Any exception is caught here, so a failed check never
            // reaches the page.
            _ = Task.Run(async () =>
            {
                try
                {
                    UpdateInfo update = await UpdateService.Instance.CheckForUpdateAsync();
                    if (update != null)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            NotificationService.Instance.AddUpdateAvailableNotification(update);
                        });
                    }
                }
                catch { }
            });

            // Waits 3000 ms, then checks tickets only for a current user with a non-blank email;
            // otherwise nothing is checked.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(3000);
                    UserProfile user = UserService.Instance.CurrentUser;
                    if (user != null && !string.IsNullOrWhiteSpace(user.Email))
                    {
                        await SupportService.CheckForTicketUpdatesAsync(user.Email);
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Tries auto-login only when no session exists; either way the layout is updated and
        /// subscription reminders are checked for the current user.
        /// </summary>
        private async Task CheckAuthenticationAsync()
        {
            if (!UserService.Instance.IsLoggedIn)
            {
                bool loggedIn = await UserService.Instance.TryAutoLoginAsync();
                UpdateAuthLayout(loggedIn);
            }
            else
            {
                UpdateAuthLayout(true);
            }

            NotificationService.Instance.CheckSubscriptionExpirationReminders(UserService.Instance.CurrentUser);
        }

        /// <summary>
        /// Per-user services are reinitialized first, so favorites, purchases, tracking data and
        /// ChromaTabs rules match the new user before the layout and the bell badge redraw. The
        /// layout is updated directly on the UI thread, or queued to it when the event arrives from
        /// another thread.
        /// </summary>
        private void OnAuthStateChanged(bool isLoggedIn)
        {
            FavoritesService.Instance.InitializeForCurrentUser();
            PurchasesService.Instance.InitializeForCurrentUser();
            NexClockService.Instance.InitializeForCurrentUser();
            ChromaTabsService.Instance.InitializeForCurrentUser();

            if (this.Dispatcher.CheckAccess())
            {
                UpdateAuthLayout(isLoggedIn);
                UpdateNotificationBadge();
            }
            else
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdateAuthLayout(isLoggedIn);
                    UpdateNotificationBadge();
                }));
            }
        }

        /// <summary>
        /// Signed in shows the nav and footer and opens Home. Signed out hides every main view and
        /// shows only the sign-in form, with a generic greeting and the Free badge.
        /// </summary>
        private void UpdateAuthLayout(bool isLoggedIn)
        {
            if (isLoggedIn)
            {
                NavBar.Visibility = System.Windows.Visibility.Visible;
                FooterBar.Visibility = System.Windows.Visibility.Visible;
                _activeTab = "Home";
                SwitchTab("Home");
                UpdateGreeting(UserService.Instance.CurrentUser);
            }
            else
            {
                NavBar.Visibility = System.Windows.Visibility.Collapsed;
                FooterBar.Visibility = System.Windows.Visibility.Collapsed;
                ViewHome.Visibility = System.Windows.Visibility.Collapsed;
                ViewFamilies.Visibility = System.Windows.Visibility.Collapsed;
                ViewTextures.Visibility = System.Windows.Visibility.Collapsed;
                ViewTools.Visibility = System.Windows.Visibility.Collapsed;
                ViewTutorials.Visibility = System.Windows.Visibility.Collapsed;
                ViewAuth.Visibility = System.Windows.Visibility.Visible;
                ShowLoginForm();
                if (TxtGreeting != null)
                {
                    TxtGreeting.Text = "Olá, Projetista!";
                    UpdateHomePlanBadge("Free");
                }
            }
        }

        private void OnProfileChanged(UserProfile profile)
        {
            // The greeting and the family cards are redrawn together because card rendering
            // depends on the profile. The reminder check below runs on the caller's thread in both
            // branches.
            if (this.Dispatcher.CheckAccess())
            {
                UpdateGreeting(profile);
                RenderDynamicFamilyCards(_cachedFamiliesCatalog);
            }
            else
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdateGreeting(profile);
                    RenderDynamicFamilyCards(_cachedFamiliesCatalog);
                }));
            }

            NotificationService.Instance.CheckSubscriptionExpirationReminders(profile);
        }

        /// <summary>
        /// A null profile changes nothing, so the previous greeting stays. The profession is
        /// trimmed, and its line is collapsed when the profession is blank.
        /// </summary>
        private void UpdateGreeting(UserProfile profile)
        {
            if (profile != null && TxtGreeting != null)
            {
                TxtGreeting.Text = "Olá, " + profile.FirstName + "!";
                UpdateHomePlanBadge(profile.PlanType);

                if (TxtHomeProfession != null)
                {
                    if (!string.IsNullOrWhiteSpace(profile.Profession))
                    {
                        TxtHomeProfession.Text = profile.Profession.Trim();
                        TxtHomeProfession.Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        TxtHomeProfession.Visibility = System.Windows.Visibility.Collapsed;
                    }
                }
            }
        }

        /// <summary>
        /// Matching is by case-insensitive substring, with Premium checked first. For example,
        /// "ProPremium" gives "BIM Premium", "Professional" gives "BIM Pro", and null or "Basic"
        /// gives "Free".
        /// </summary>
        private void UpdateHomePlanBadge(string planType)
        {
            if (TxtHomePlan == null) return;

            string type = planType ?? "Free";
            if (type.IndexOf("Premium", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                TxtHomePlan.Text = "BIM " + "Premium";
            }
            else if (type.IndexOf("Pro", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                TxtHomePlan.Text = "BIM " + "Pro";
            }
            else
            {
                TxtHomePlan.Text = "Free";
            }
        }

        /// <summary>
        /// Only hides the placeholder; this handler never shows it again.
        /// </summary>
        private void TxtGlobalSearch_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            if (TxtSearchPlaceholder != null)
            {
                TxtSearchPlaceholder.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
    }
}
