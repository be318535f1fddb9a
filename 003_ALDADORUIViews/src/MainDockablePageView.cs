/*
 * Drives a docked WPF page through partial-class handlers that share a few fields: _activeTab
 * names the visible view, _currentSearchFilter holds the trimmed search text, and
 * _currentSlideIndex with _isBannerTransitioning track the three-slide banner. Search input, tab
 * clicks, quick-access buttons and tip actions all lead into SwitchTab or the Families and
 * Textures catalog loaders. SwitchTab shows the authentication view instead of any tab while no
 * user is logged in. Theme, custom-color and notification handlers may run off the UI thread, so
 * each one moves its repaint onto the page's Dispatcher. The auth screens are mutually exclusive
 * panels toggled by ShowLoginForm, ShowRegisterForm and ShowConfirmationCard, and each of these
 * first stops the recovery countdown.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using ALDADOR.Core.Enums;
using ALDADOR.Core.Services;
using ALDADOR.Core.Models;
using ALDADOR.UI.Services;

namespace ALDADOR.UI.Views;

public partial class MainDockablePageView : Page
{
    /// <summary>
    /// Restores the placeholder only when the box is left empty; with text present it stays hidden,
    /// matching the hasText rule in TxtGlobalSearch_TextChanged.
    /// </summary>
    private void TxtGlobalSearch_LostFocus(object sender, RoutedEventArgs e)
    {
        if (TxtSearchPlaceholder != null && string.IsNullOrEmpty(TxtGlobalSearch.Text))
        {
            TxtSearchPlaceholder.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Runs on every change. It updates the placeholder and clear button at once, then restarts a
    /// 350 ms debounce so the catalog reloads only after typing pauses.
    /// </summary>
    private void TxtGlobalSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        bool hasText = !string.IsNullOrEmpty(TxtGlobalSearch.Text);
        if (TxtSearchPlaceholder != null)
        {
            // Hidden rather than Collapsed keeps the placeholder's layout space, so the box does
            // not shift while the user types.
            TxtSearchPlaceholder.Visibility = (TxtGlobalSearch.IsFocused || hasText) ? Visibility.Hidden : Visibility.Visible;
        }

        if (BtnClearSearch != null)
        {
            BtnClearSearch.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
        }

        // Stopping and replacing the timer on each change is what makes the debounce work: typing
        // 'a' then 'b' 200 ms apart stops the first timer before it fires, and only the second one
        // ticks, 350 ms after 'b'.
        _searchDebounceTimer?.Stop();
        _searchDebounceTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(350)
        };
        _searchDebounceTimer.Tick += (s, args) =>
        {
            // Stopping inside Tick makes the timer fire once; a DispatcherTimer otherwise repeats
            // every interval.
            _searchDebounceTimer?.Stop();
            string query = TxtGlobalSearch.Text.Trim();
            // Text is trimmed and whitespace-only input becomes null, so '  chair ' filters by
            // 'chair' and '   ' clears the filter.
            _currentSearchFilter = string.IsNullOrEmpty(query) ? null : query;

            // Only the Families and Textures tabs reload here; on any other tab the new filter is
            // only stored.
            if (_activeTab == "Families")
                LoadFamiliesCatalogAsync();
            else if (_activeTab == "Textures")
                LoadTexturesCatalogAsync();
        };
        _searchDebounceTimer.Start();
    }

    /// <summary>
    /// Enter skips the wait: the pending timer is stopped so the same query is not loaded a second
    /// time when the timer would have ticked.
    /// </summary>
    private void TxtGlobalSearch_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            _searchDebounceTimer?.Stop();
            string query = TxtGlobalSearch.Text.Trim();
            _currentSearchFilter = string.IsNullOrEmpty(query) ? null : query;

            if (_activeTab == "Families")
                LoadFamiliesCatalogAsync();
            else if (_activeTab == "Textures")
                LoadTexturesCatalogAsync();

            // Marking Enter as handled stops it from being processed further up the element tree.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Clears the query and reloads at once. Assigning Text also raises
    /// TxtGlobalSearch_TextChanged, which hides the clear button and schedules its own debounced
    /// reload with the now-null filter.
    /// </summary>
    private void BtnClearSearch_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        TxtGlobalSearch.Text = string.Empty;
        _currentSearchFilter = null;

        if (BtnClearSearch != null)
        {
            BtnClearSearch.Visibility = Visibility.Collapsed;
        }

        if (_activeTab == "Families")
            LoadFamiliesCatalogAsync();
        else if (_activeTab == "Textures")
            LoadTexturesCatalogAsync();
    }

    /// <summary>
    /// The handler may be invoked off the UI thread, but the page's elements may only be touched on
    /// their Dispatcher thread. On that thread the repaint runs inline; elsewhere BeginInvoke
    /// queues it to run later without blocking the caller.
    /// </summary>
    private void OnThemeChanged(object sender, AppTheme newTheme)
    {
        if (Dispatcher.CheckAccess())
        {
            // Order matters: theme resources are applied first so that UpdateTabVisuals and the
            // card and rule renderers resolve the new brushes.
            ApplyCurrentTheme();
            UpdateTabVisuals();
            RenderDynamicFamilyCards(_cachedFamiliesCatalog);
            RenderAdvancedRules();
        }
        else
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ApplyCurrentTheme();
                UpdateTabVisuals();
                RenderDynamicFamilyCards(_cachedFamiliesCatalog);
                RenderAdvancedRules();
            }));
        }
    }

    /// <summary>
    /// Runs the same repaint sequence and thread check as OnThemeChanged, so tabs, cards and rules
    /// pick up edited custom colors.
    /// </summary>
    private void OnCustomColorsChanged(object sender, EventArgs e)
    {
        if (Dispatcher.CheckAccess())
        {
            ApplyCurrentTheme();
            UpdateTabVisuals();
            RenderDynamicFamilyCards(_cachedFamiliesCatalog);
            RenderAdvancedRules();
        }
        else
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ApplyCurrentTheme();
                UpdateTabVisuals();
                RenderDynamicFamilyCards(_cachedFamiliesCatalog);
                RenderAdvancedRules();
            }));
        }
    }

    private void OnSettingsIconClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        ThemeSettingsWindow.ShowOrActivate("Themes");
    }

    private void OnNotificationIconClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        NotificationsWindow.ShowOrActivate();
    }

    /// <summary>
    /// Moves the badge refresh onto the UI thread in the same way as the theme handlers.
    /// </summary>
    private void OnNotificationsChanged(object sender, EventArgs e)
    {
        if (Dispatcher.CheckAccess())
        {
            UpdateNotificationBadge();
        }
        else
        {
            Dispatcher.BeginInvoke(new Action(UpdateNotificationBadge));
        }
    }

    /// <summary>
    /// Reads the unread count from NotificationService on each call rather than from the event, so
    /// the badge shows the current total.
    /// </summary>
    private void UpdateNotificationBadge()
    {
        int count = ALDADOR.Core.Services.NotificationService.Instance.UnreadCount;
        if (HeaderNotificationBadge != null)
        {
            if (count > 0)
            {
                HeaderNotificationBadge.Visibility = Visibility.Visible;
                if (TxtHeaderNotificationCount != null)
                {
                    // Counts above nine are capped in the text: 12 shows as '9+' and 3 shows as
                    // '3'. A count of zero or less hides the badge entirely.
                    TxtHeaderNotificationCount.Text = count > 9 ? "9+" : count.ToString();
                }
            }
            else
            {
                HeaderNotificationBadge.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Applies the current theme to the whole page, then binds the caret and text brushes of every
    /// input box to the TextPrimaryBrush resource.
    /// </summary>
    public void ApplyCurrentTheme()
    {
        ThemeManager.ApplyTheme(this, ThemeService.Instance.CurrentTheme);

        // Any exception from these assignments is caught and discarded, so ApplyCurrentTheme still
        // returns normally once the theme itself has been applied.
        try
        {
            // SetResourceReference creates a dynamic resource link, so these brushes follow later
            // changes to TextPrimaryBrush without another call. The null-conditional calls skip
            // any box field that is null.
            TxtLoginPassword?.SetResourceReference(PasswordBox.CaretBrushProperty, "TextPrimaryBrush");
            TxtLoginPassword?.SetResourceReference(PasswordBox.ForegroundProperty, "TextPrimaryBrush");
            TxtLoginEmail?.SetResourceReference(TextBox.CaretBrushProperty, "TextPrimaryBrush");
            TxtLoginEmail?.SetResourceReference(TextBox.ForegroundProperty, "TextPrimaryBrush");

            TxtRegisterPassword?.SetResourceReference(PasswordBox.CaretBrushProperty, "TextPrimaryBrush");
            TxtRegisterPassword?.SetResourceReference(PasswordBox.ForegroundProperty, "TextPrimaryBrush");
            TxtRegisterConfirmPassword?.SetResourceReference(PasswordBox.CaretBrushProperty, "TextPrimaryBrush");
            TxtRegisterConfirmPassword?.SetResourceReference(PasswordBox.ForegroundProperty, "TextPrimaryBrush");
            TxtRegisterFullName?.SetResourceReference(TextBox.CaretBrushProperty, "TextPrimaryBrush");
            TxtRegisterFullName?.SetResourceReference(TextBox.ForegroundProperty, "TextPrimaryBrush");
            TxtRegisterEmail?.SetResourceReference(TextBox.CaretBrushProperty, "TextPrimaryBrush");
            TxtRegisterEmail?.SetResourceReference(TextBox.ForegroundProperty, "TextPrimaryBrush");

            TxtForgotNewPassword?.SetResourceReference(PasswordBox.CaretBrushProperty, "TextPrimaryBrush");
            TxtForgotNewPassword?.SetResourceReference(PasswordBox.ForegroundProperty, "TextPrimaryBrush");
            TxtForgotConfirmPassword?.SetResourceReference(PasswordBox.CaretBrushProperty, "TextPrimaryBrush");
            TxtForgotConfirmPassword?.SetResourceReference(PasswordBox.ForegroundProperty, "TextPrimaryBrush");
            TxtForgotCode?.SetResourceReference(TextBox.CaretBrushProperty, "TextPrimaryBrush");
            TxtForgotCode?.SetResourceReference(TextBox.ForegroundProperty, "TextPrimaryBrush");

            TxtGlobalSearch?.SetResourceReference(TextBox.CaretBrushProperty, "TextPrimaryBrush");
            TxtGlobalSearch?.SetResourceReference(TextBox.ForegroundProperty, "TextPrimaryBrush");

            TxtCustomHex?.SetResourceReference(TextBox.CaretBrushProperty, "TextPrimaryBrush");
            TxtCustomHex?.SetResourceReference(TextBox.ForegroundProperty, "TextPrimaryBrush");
        }
        catch { }
    }

    /// <summary>
    /// Turns vertical wheel movement into horizontal scrolling of the tab strip. One notch up
    /// (Delta +120) moves 75 units left and one notch down moves 75 right, whatever the notch size.
    /// </summary>
    private void TabMenu_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (sender is ScrollViewer sv && e.Delta != 0)
        {
            double delta = e.Delta > 0 ? -75 : 75;
            sv.ScrollToHorizontalOffset(sv.HorizontalOffset + delta);
            // Handling the preview event keeps the wheel from also scrolling an outer container.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Each tab element carries its tab name in Tag; elements without a string Tag are ignored.
    /// </summary>
    private void OnTabClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element && element.Tag is string tabName)
        {
            SwitchTab(tabName);
        }
    }

    /// <summary>
    /// Central navigation entry. It closes the advanced-filter popup and leaves any of the three
    /// special modes before recording the new tab.
    /// </summary>
    public void SwitchTab(string tabName)
    {
        // Fecha popup global ao trocar de tela
        if (PopupAdvancedFilters != null)
            PopupAdvancedFilters.IsOpen = false;

        if (_isChromaTabsMode)
            ExitChromaTabsMode();

        if (_isNexClockMode)
            ExitNexClockMode();

        if (_isPersonalLibraryMode)
            ExitPersonalLibraryMode();

        // _activeTab is set before the login check, so the requested tab is remembered even when
        // the authentication view is shown instead.
        _activeTab = tabName;

        // Verifica se o usuário está logado; se não estiver, exibe a Área de Acesso/Login
        if (!UserService.Instance.IsLoggedIn)
        {
            // While logged out the method returns here, leaving tab views, tab visuals and catalog
            // loads untouched.
            ViewAuth.Visibility = Visibility.Visible;
            return;
        }

        ViewAuth.Visibility = Visibility.Collapsed;

        // At most one of the five regular views becomes visible, and the mode views are always
        // collapsed. An unknown tab name leaves all of them collapsed.
        ViewHome.Visibility = tabName == "Home" ? Visibility.Visible : Visibility.Collapsed;
        ViewFamilies.Visibility = tabName == "Families" ? Visibility.Visible : Visibility.Collapsed;
        ViewTextures.Visibility = tabName == "Textures" ? Visibility.Visible : Visibility.Collapsed;
        ViewTools.Visibility = tabName == "Tools" ? Visibility.Visible : Visibility.Collapsed;
        ViewTutorials.Visibility = tabName == "Tutorials" ? Visibility.Visible : Visibility.Collapsed;
        ViewChromaTabs.Visibility = Visibility.Collapsed;
        if (ViewNexClock != null) ViewNexClock.Visibility = Visibility.Collapsed;
        if (ViewPersonalLibrary != null) ViewPersonalLibrary.Visibility = Visibility.Collapsed;

        // Only Families, Textures and Tools fetch data on entry; Home and Tutorials only change
        // visibility.
        if (tabName == "Families")
        {
            LoadFamiliesCatalogAsync();
        }
        else if (tabName == "Textures")
        {
            LoadTexturesCatalogAsync();
        }
        else if (tabName == "Tools")
        {
            LoadFeaturedToolCardAsync();
        }

        // Runs last so the highlight reflects the tab just recorded.
        UpdateTabVisuals();
    }

    /// <summary>
    /// Each tab has an icon, a label and an underline. The active tab gets AccentBrush, bold text
    /// and a colored underline; the rest get TextSecondaryBrush, semi-bold text and a transparent
    /// underline. FindResource throws if a brush key is missing.
    /// </summary>
    private void UpdateTabVisuals()
    {
        var accentBrush = (Brush)FindResource("AccentBrush");
        var secondaryBrush = (Brush)FindResource("TextSecondaryBrush");
        var transparentBrush = Brushes.Transparent;

        // Home
        bool isHome = _activeTab == "Home";
        IconHome.Fill = isHome ? accentBrush : secondaryBrush;
        TextHome.Foreground = isHome ? accentBrush : secondaryBrush;
        TextHome.FontWeight = isHome ? FontWeights.Bold : FontWeights.SemiBold;
        LineHome.Background = isHome ? accentBrush : transparentBrush;

        // Families
        bool isFamilies = _activeTab == "Families";
        IconFamilies.Fill = isFamilies ? accentBrush : secondaryBrush;
        TextFamilies.Foreground = isFamilies ? accentBrush : secondaryBrush;
        TextFamilies.FontWeight = isFamilies ? FontWeights.Bold : FontWeights.SemiBold;
        LineFamilies.Background = isFamilies ? accentBrush : transparentBrush;

        // Textures
        bool isTextures = _activeTab == "Textures";
        IconTextures.Fill = isTextures ? accentBrush : secondaryBrush;
        TextTextures.Foreground = isTextures ? accentBrush : secondaryBrush;
        TextTextures.FontWeight = isTextures ? FontWeights.Bold : FontWeights.SemiBold;
        LineTextures.Background = isTextures ? accentBrush : transparentBrush;

        // Tools
        bool isTools = _activeTab == "Tools";
        IconTools.Fill = isTools ? accentBrush : secondaryBrush;
        TextTools.Foreground = isTools ? accentBrush : secondaryBrush;
        TextTools.FontWeight = isTools ? FontWeights.Bold : FontWeights.SemiBold;
        LineTools.Background = isTools ? accentBrush : transparentBrush;

        // Tutorials
        bool isTutorials = _activeTab == "Tutorials";
        IconTutorials.Fill = isTutorials ? accentBrush : secondaryBrush;
        TextTutorials.Foreground = isTutorials ? accentBrush : secondaryBrush;
        TextTutorials.FontWeight = isTutorials ? FontWeights.Bold : FontWeights.SemiBold;
        LineTutorials.Background = isTutorials ? accentBrush : transparentBrush;
    }

    /// <summary>
    /// Resets the banner to slide 0 on every call but creates the rotation timer only once, so
    /// repeated calls never stack timers.
    /// </summary>
    private void InitializeHomeBannerCarousel()
    {
        if (Slide0 != null) { Slide0.Visibility = Visibility.Visible; Slide0.Opacity = 1; }
        if (Slide1 != null) { Slide1.Visibility = Visibility.Collapsed; Slide1.Opacity = 0; }
        if (Slide2 != null) { Slide2.Visibility = Visibility.Collapsed; Slide2.Opacity = 0; }

        _currentSlideIndex = 0;
        UpdateSlideDots(0);

        if (_bannerTimer != null) return;

        _bannerTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(6.5)
        };

        _bannerTimer.Tick += (s, e) =>
        {
            // Wraps around the three slides: from slide 2 the next is (2 + 1) % 3 = 0.
            int next = (_currentSlideIndex + 1) % 3;
            AnimateToSlide(next);
        };

        _bannerTimer.Start();
    }

    /// <summary>
    /// Hovering pauses rotation. Leaving calls Start again, which begins a full new 6.5 s interval.
    /// </summary>
    private void HomeBanner_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        _bannerTimer?.Stop();
    }

    private void HomeBanner_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        _bannerTimer?.Start();
    }

    /// <summary>
    /// Dots carry their slide index in Tag. A Tag that does not parse is ignored, and range
    /// checking is left to AnimateToSlide.
    /// </summary>
    private void OnSlideDotClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement dot && dot.Tag != null)
        {
            if (int.TryParse(dot.Tag.ToString(), out int index))
            {
                if (index != _currentSlideIndex)
                {
                    AnimateToSlide(index);
                }
            }
        }
    }

    /// <summary>
    /// Slides move vertically over 420 ms with a cubic ease. The outgoing slide rises from 0 to
    /// -135 while fading out, and the incoming one rises from 135 to 0 while fading in. Calls made
    /// during a running transition are dropped, so a dot click or timer tick in that window has no
    /// effect.
    /// </summary>
    private void AnimateToSlide(int targetIndex)
    {
        if (targetIndex == _currentSlideIndex) return;
        if (_isBannerTransitioning) return;

        var slides = new Grid[] { Slide0, Slide1, Slide2 };
        var transforms = new TranslateTransform[] { Slide0Transform, Slide1Transform, Slide2Transform };

        // Rejects indexes outside 0..2, such as a dot Tag of 5.
        if (targetIndex < 0 || targetIndex >= slides.Length) return;

        Grid outgoingSlide = slides[_currentSlideIndex];
        TranslateTransform outgoingTransform = transforms[_currentSlideIndex];

        Grid incomingSlide = slides[targetIndex];
        TranslateTransform incomingTransform = transforms[targetIndex];

        // If any slide or transform field is null, the method returns before setting the
        // transition flag, so no transition is left pending.
        if (outgoingSlide == null || incomingSlide == null || outgoingTransform == null || incomingTransform == null) return;

        _isBannerTransitioning = true;

        // The incoming slide is placed below its final position and made transparent before its
        // animation starts, so it does not flash in place.
        incomingSlide.Visibility = Visibility.Visible;
        incomingSlide.Opacity = 0;
        incomingTransform.Y = 135;

        var duration = TimeSpan.FromMilliseconds(420);
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };

        var outgoingAnimTransform = new System.Windows.Media.Animation.DoubleAnimation(0, -135, duration) { EasingFunction = ease };
        var outgoingAnimOpacity = new System.Windows.Media.Animation.DoubleAnimation(1, 0, duration) { EasingFunction = ease };

        var incomingAnimTransform = new System.Windows.Media.Animation.DoubleAnimation(135, 0, duration) { EasingFunction = ease };
        var incomingAnimOpacity = new System.Windows.Media.Animation.DoubleAnimation(0, 1, duration) { EasingFunction = ease };

        // The end of the incoming slide's movement ends the transition; all four animations share
        // one duration, so the others are finished too. Only here are _currentSlideIndex and the
        // flag updated.
        incomingAnimTransform.Completed += (s, e) =>
        {
            // Until the next animation replaces them, the held end values of the finished
            // animations take precedence over these local values. Each later transition passes
            // explicit From values, so it starts from fixed positions either way.
            outgoingSlide.Visibility = Visibility.Collapsed;
            outgoingSlide.Opacity = 0;
            outgoingTransform.Y = 0;

            incomingSlide.Opacity = 1;
            incomingTransform.Y = 0;

            _currentSlideIndex = targetIndex;
            _isBannerTransitioning = false;

            UpdateSlideDots(_currentSlideIndex);
        };

        outgoingTransform.BeginAnimation(TranslateTransform.YProperty, outgoingAnimTransform);
        outgoingSlide.BeginAnimation(UIElement.OpacityProperty, outgoingAnimOpacity);

        incomingTransform.BeginAnimation(TranslateTransform.YProperty, incomingAnimTransform);
        incomingSlide.BeginAnimation(UIElement.OpacityProperty, incomingAnimOpacity);

        // The dots switch to the target as soon as the transition starts; the completion handler
        // sets them again for the same index.
        UpdateSlideDots(targetIndex);
    }

    /// <summary>
    /// The active dot is drawn as a 14-unit-wide accent pill at full opacity and the others as
    /// 5-unit muted dots at 0.45. An index outside 0..2 leaves every dot inactive.
    /// </summary>
    private void UpdateSlideDots(int activeIndex)
    {
        var accentBrush = (Brush)FindResource("AccentBrush");
        var mutedBrush = (Brush)FindResource("TextMutedBrush");

        var dots = new Border[] { DotSlide0, DotSlide1, DotSlide2 };
        for (int i = 0; i < dots.Length; i++)
        {
            if (dots[i] != null)
            {
                bool isActive = (i == activeIndex);
                dots[i].Width = isActive ? 14 : 5;
                dots[i].Background = isActive ? accentBrush : mutedBrush;
                dots[i].Opacity = isActive ? 1.0 : 0.45;
            }
        }
    }

    /// <summary>
    /// _selectedFilter is set after SwitchTab has already started the Families load, and the chip
    /// styles and rendered catalog are then refreshed with the 'Novas' filter. While logged out,
    /// SwitchTab only shows the auth view, yet these three steps still run.
    /// </summary>
    private void OnExploreNewFamiliesClicked(object sender, RoutedEventArgs e)
    {
        SwitchTab("Families");
        _selectedFilter = "Novas";
        UpdateFilterChipStyles();
        RenderFilteredCatalog();
    }

    private void OnExploreTexturesClicked(object sender, RoutedEventArgs e)
    {
        SwitchTab("Textures");
    }

    private void OnActivateChromaTabsClicked(object sender, RoutedEventArgs e)
    {
        // Opens the Tools tab; ChromaTabs mode itself is not entered here.
        SwitchTab("Tools");
    }

    private void OnQuickAccessFamiliesClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        SwitchTab("Families");
    }

    private void OnQuickAccessTexturesClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        SwitchTab("Textures");
    }

    private void OnQuickAccessToolsClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        SwitchTab("Tools");
    }

    private void OnQuickAccessTutorialsClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        SwitchTab("Tutorials");
    }

    private void OnFooterExploreClicked(object sender, RoutedEventArgs e)
    {
        SwitchTab("Families");
    }

    /// <summary>
    /// Null means use the tip currently held by ProductivityTipService. If that is also null,
    /// nothing on the card changes.
    /// </summary>
    private void UpdateProductivityTipUI(ProductivityTip? tip)
    {
        if (tip == null)
        {
            tip = ProductivityTipService.Instance.CurrentTip;
        }

        if (tip == null) return;

        // Update texto
        if (TxtTipContent != null)
        {
            // A blank Content falls back to a fixed built-in text, so the body is never empty.
            TxtTipContent.Text = !string.IsNullOrWhiteSpace(tip.Content)
                ? tip.Content
                : "Você pode acoplar o painel ALDADOR ao lado do Navegador de Projeto para ter acesso instantâneo às famílias enquanto modela.";
        }

        // Update título se necessário
        if (TxtTipTitle != null)
        {
            if (!string.IsNullOrWhiteSpace(tip.Title))
            {
                TxtTipTitle.Text = tip.Title;
                TxtTipTitle.Visibility = Visibility.Visible;
            }
            else
            {
                TxtTipTitle.Visibility = Visibility.Collapsed;
            }
        }

        // Update imagem
        if (TipImageContainer != null && ImgProductivityTip != null)
        {
            if (!string.IsNullOrWhiteSpace(tip.ImageUrl))
            {
                TipImageContainer.Visibility = Visibility.Visible;
                // The image loads asynchronously through ImageCacheService. The first callback
                // sets the bitmap, and the second collapses the container that was made visible
                // just above.
                ImageCacheService.Instance.LoadImageAsync(tip.ImageUrl,
                    (bitmap) => ImgProductivityTip.Source = bitmap,
                    () => TipImageContainer.Visibility = Visibility.Collapsed);
            }
            else
            {
                TipImageContainer.Visibility = Visibility.Collapsed;
            }
        }

        // Update botão
        if (BtnTipAction != null)
        {
            if (!string.IsNullOrWhiteSpace(tip.ActionText))
            {
                BtnTipAction.Content = tip.ActionText;
                // ActionUrl is stored in Tag for OnTipActionClicked; it may be a web address or a
                // tab keyword.
                BtnTipAction.Tag = tip.ActionUrl;
                BtnTipAction.Visibility = Visibility.Visible;
            }
            else
            {
                BtnTipAction.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// http and https addresses open in the default browser, which on .NET needs UseShellExecute
    /// set because it defaults to false. The keywords families, textures, tools and tutorials,
    /// matched case-insensitively, switch tabs; any other value does nothing. Exceptions from
    /// starting the process are caught and ignored.
    /// </summary>
    private void OnTipActionClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn)
        {
            string? url = btn.Tag as string;
            if (!string.IsNullOrWhiteSpace(url))
            {
                try
                {
                    if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                    }
                    else if (url.Equals("families", StringComparison.OrdinalIgnoreCase))
                    {
                        SwitchTab("Families");
                    }
                    else if (url.Equals("textures", StringComparison.OrdinalIgnoreCase))
                    {
                        SwitchTab("Textures");
                    }
                    else if (url.Equals("tools", StringComparison.OrdinalIgnoreCase))
                    {
                        SwitchTab("Tools");
                    }
                    else if (url.Equals("tutorials", StringComparison.OrdinalIgnoreCase))
                    {
                        SwitchTab("Tutorials");
                    }
                }
                catch (Exception)
                {
                    // Fallback silencioso caso o browser falhe
                }
            }
        }
    }

    // ==========================================
    // AUTH TABS SWITCHER LOGIC
    // ==========================================
    private void OnSwitchToLoginClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Two overloads let one handler name serve both mouse-button and routed click events.
        ShowLoginForm();
    }

    private void OnSwitchToLoginClicked(object sender, RoutedEventArgs e)
    {
        ShowLoginForm();
    }

    private void OnSwitchToRegisterClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        ShowRegisterForm();
    }

    /// <summary>
    /// The five auth panels are mutually exclusive. This method shows only the login panel,
    /// highlights the Login tab and clears both message areas, after stopping the recovery
    /// countdown.
    /// </summary>
    private void ShowLoginForm()
    {
        StopRecoveryCountdown();
        PanelLoginForm.Visibility = Visibility.Visible;
        PanelRegisterForm.Visibility = Visibility.Collapsed;
        PanelConfirmationCard.Visibility = Visibility.Collapsed;
        PanelForgotCodeForm.Visibility = Visibility.Collapsed;
        PanelForgotNewPasswordForm.Visibility = Visibility.Collapsed;
        PanelAuthTabs.Visibility = Visibility.Visible;

        BtnTabLogin.Background = (Brush)FindResource("SurfaceBrush");
        TxtTabLogin.Foreground = (Brush)FindResource("AccentBrush");
        TxtTabLogin.FontWeight = FontWeights.Bold;

        BtnTabRegister.Background = Brushes.Transparent;
        TxtTabRegister.Foreground = (Brush)FindResource("TextSecondaryBrush");
        TxtTabRegister.FontWeight = FontWeights.SemiBold;

        TxtAuthTitle.Text = "Acesse sua Conta ALDADOR";
        TxtAuthSubtitle.Text = "Faça login para liberar todo o acervo de famílias BIM e sincronizar suas preferências.";
        HideAuthError();
        HideAuthSuccess();

        // The last email is filled in only when one was saved; otherwise the email box keeps its
        // current text. The password is always cleared.
        var lastEmail = SessionStorageService.GetLastEmail();
        if (!string.IsNullOrWhiteSpace(lastEmail))
        {
            TxtLoginEmail.Text = lastEmail;
        }
        TxtLoginPassword.Password = string.Empty;
    }

    /// <summary>
    /// Shows the register panel the same way ShowLoginForm shows the login panel, but it leaves the
    /// field contents as they are.
    /// </summary>
    private void ShowRegisterForm()
    {
        StopRecoveryCountdown();
        PanelLoginForm.Visibility = Visibility.Collapsed;
        PanelRegisterForm.Visibility = Visibility.Visible;
        PanelConfirmationCard.Visibility = Visibility.Collapsed;
        PanelForgotCodeForm.Visibility = Visibility.Collapsed;
        PanelForgotNewPasswordForm.Visibility = Visibility.Collapsed;
        PanelAuthTabs.Visibility = Visibility.Visible;

        BtnTabLogin.Background = Brushes.Transparent;
        TxtTabLogin.Foreground = (Brush)FindResource("TextSecondaryBrush");
        TxtTabLogin.FontWeight = FontWeights.SemiBold;

        BtnTabRegister.Background = (Brush)FindResource("SurfaceBrush");
        TxtTabRegister.Foreground = (Brush)FindResource("AccentBrush");
        TxtTabRegister.FontWeight = FontWeights.Bold;

        TxtAuthTitle.Text = "Crie sua Conta ALDADOR";
        TxtAuthSubtitle.Text = "Cadastre-se gratuitamente para ter acesso à biblioteca de famílias e automações.";
        HideAuthError();
        HideAuthSuccess();
    }

    /// <summary>
    /// Shows only the confirmation card with the target email. The tab buttons keep whatever
    /// highlight the previous form gave them.
    /// </summary>
    private void ShowConfirmationCard(string email)
    {
        StopRecoveryCountdown();
        PanelLoginForm.Visibility = Visibility.Collapsed;
        PanelRegisterForm.Visibility = Visibility.Collapsed;
        PanelConfirmationCard.Visibility = Visibility.Visible;
        PanelForgotCodeForm.Visibility = Visibility.Collapsed;
        PanelForgotNewPasswordForm.Visibility = Visibility.Collapsed;
        PanelAuthTabs.Visibility = Visibility.Visible;

        TxtConfirmationTargetEmail.Text = email;
        TxtAuthTitle.Text = "Confirme seu Cadastro";
        TxtAuthSubtitle.Text = "Estamos quase lá! Falta apenas validar seu e-mail.";
        HideAuthError();
        HideAuthSuccess();
    }
}
