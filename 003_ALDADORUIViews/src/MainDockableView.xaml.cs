/*
 * Declares the page's named controls as internal fields, each created with a new instance when the
 * page object is built, and wires them to the page's event handlers in InitializeComponent. The
 * fields are grouped into header, main tab bar, the ChromaTabs, NexClock and personal-library
 * sub-bars, sign-in and password recovery, families, home, textures, tools, ChromaTabs settings,
 * NexClock, personal library, tutorials, footer and colour picker. InitializeComponent attaches
 * handlers for clicks, key presses, focus, scrolling, resizing and value changes, and several
 * controls share a single handler.
 */
using Microsoft.Win32;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using ALDADOR.Core.Models;
using ALDADOR.UI.Controls;
using ALDADOR.UI.Services;
using ALDADOR.UI.Utils;

namespace ALDADOR.UI.Views
{
    public partial class MainDockablePageView : Page
    {
        // Header
        internal Border SearchBoxContainer = new Border();
        /// <summary>
        /// Every field here starts as a fresh, empty control, so none is null. InitializeComponent
        /// sets no text, layout or parent on any of them; it only attaches handlers and the three
        /// slide transforms.
        /// </summary>
        internal TextBlock TxtSearchPlaceholder = new TextBlock();
        /// <summary>
        /// The search box has four handlers: gaining focus, losing focus, text change and key down.
        /// TextChanged fires on every edit, including text set from code.
        /// </summary>
        internal TextBox TxtGlobalSearch = new TextBox();
        /// <summary>
        /// This clear button is a Border, not a Button, so it is wired through MouseDown and has no
        /// Click event or keyboard activation of its own.
        /// </summary>
        internal Border BtnClearSearch = new Border();
        internal TextBlock HeaderChromaTabsTitle = new TextBlock();
        internal TextBlock HeaderNexClockTitle = new TextBlock();
        internal Border HeaderNotificationBadge = new Border();
        internal TextBlock TxtHeaderNotificationCount = new TextBlock();
        /// <summary>
        /// The header avatar and HomeUserAvatar are two separate UserAvatarControl instances, so
        /// anything shown in both has to be set on each one.
        /// </summary>
        internal UserAvatarControl HeaderUserAvatar = new UserAvatarControl();

        // Main navigation
        internal Border NavBar = new Border();
        /// <summary>
        /// All five main tabs (home, families, textures, tools, tutorials) share OnTabClicked
        /// through MouseDown. The sender is the only thing that tells the handler which tab was
        /// pressed.
        /// </summary>
        internal Border TabHome = new Border();
        internal Rectangle IconHome = new Rectangle();
        internal TextBlock TextHome = new TextBlock();
        internal Border LineHome = new Border();
        internal Border TabFamilies = new Border();
        internal Rectangle IconFamilies = new Rectangle();
        internal TextBlock TextFamilies = new TextBlock();
        internal Border LineFamilies = new Border();
        internal Border TabTextures = new Border();
        internal Rectangle IconTextures = new Rectangle();
        internal TextBlock TextTextures = new TextBlock();
        internal Border LineTextures = new Border();
        internal Border TabTools = new Border();
        internal Rectangle IconTools = new Rectangle();
        internal TextBlock TextTools = new TextBlock();
        internal Border LineTools = new Border();
        internal Border TabTutorials = new Border();
        internal Rectangle IconTutorials = new Rectangle();
        internal TextBlock TextTutorials = new TextBlock();
        internal Border LineTutorials = new Border();

        // Chroma tabs navigation
        internal Border ChromaTabsNavBar = new Border();
        internal Border TabChromaStandard = new Border();
        internal TextBlock TextChromaStandard = new TextBlock();
        internal Border LineChromaStandard = new Border();
        internal Border TabChromaAdvanced = new Border();
        internal TextBlock TextChromaAdvanced = new TextBlock();
        internal Border LineChromaAdvanced = new Border();
        internal Button BtnChromaSave = new Button();
        internal Button BtnChromaExit = new Button();

        // NexClock navigation
        internal Border NexClockNavBar = new Border();
        internal Ellipse DotNexClockStatus = new Ellipse();
        internal TextBlock TextNexClockStatus = new TextBlock();
        /// <summary>
        /// Both Checked and Unchecked go to OnNexClockActiveChanged. The event arguments carry no
        /// checked state, so the box's own IsChecked holds the new value.
        /// </summary>
        internal CheckBox ChkNexClockActive = new CheckBox();

        // Personal library navigation
        internal Border PersonalLibraryNavBar = new Border();
        internal TextBlock TxtPersonalLibraryNavTitle = new TextBlock();

        // Authentication
        internal ScrollViewer ViewAuth = new ScrollViewer();
        internal TextBlock TxtAuthTitle = new TextBlock();
        internal TextBlock TxtAuthSubtitle = new TextBlock();
        internal Border PanelAuthTabs = new Border();
        internal Border BtnTabLogin = new Border();
        /// <summary>
        /// A MouseDown on the login tab Border and a Click on the confirmation card's back button
        /// both reach OnSwitchToLoginClicked. The handler's argument type therefore has to fit both
        /// the mouse-button and the routed-event delegate.
        /// </summary>
        internal TextBlock TxtTabLogin = new TextBlock();
        internal Border BtnTabRegister = new Border();
        internal TextBlock TxtTabRegister = new TextBlock();
        internal Border AuthErrorBanner = new Border();
        internal TextBlock TxtAuthError = new TextBlock();
        internal Border AuthSuccessBanner = new Border();
        internal TextBlock TxtAuthSuccess = new TextBlock();
        internal StackPanel PanelLoginForm = new StackPanel();
        internal TextBox TxtLoginEmail = new TextBox();
        /// <summary>
        /// PasswordBox exposes its text through the Password property, not Text. The login password
        /// box's KeyDown goes to TxtLoginPassword_KeyDown, while the email box has no key handler.
        /// </summary>
        internal PasswordBox TxtLoginPassword = new PasswordBox();
        internal Button BtnSubmitLogin = new Button();
        internal StackPanel PanelRegisterForm = new StackPanel();
        internal TextBox TxtRegisterFullName = new TextBox();
        internal TextBox TxtRegisterEmail = new TextBox();
        internal PasswordBox TxtRegisterPassword = new PasswordBox();
        /// <summary>
        /// Only the confirmation box, and not the first password box, is wired to
        /// TxtRegisterPassword_KeyDown. Key presses in the other registration fields reach no
        /// handler from this page.
        /// </summary>
        internal PasswordBox TxtRegisterConfirmPassword = new PasswordBox();
        internal CheckBox ChkAcceptTerms = new CheckBox();
        internal Button BtnSubmitRegister = new Button();
        internal StackPanel PanelConfirmationCard = new StackPanel();
        internal TextBlock TxtConfirmationTargetEmail = new TextBlock();
        internal StackPanel PanelForgotCodeForm = new StackPanel();
        internal TextBlock TxtForgotCodeEmail = new TextBlock();
        /// <summary>
        /// PreviewTextInput runs before typed text is inserted, so its handler can refuse
        /// characters by marking the event handled. The box also has a KeyDown handler.
        /// </summary>
        internal TextBox TxtForgotCode = new TextBox();
        internal TextBlock TxtForgotTimer = new TextBlock();
        /// <summary>
        /// The resend link is a TextBlock, so it responds through MouseDown rather than a Click
        /// event.
        /// </summary>
        internal TextBlock BtnResendForgotCode = new TextBlock();
        internal Button BtnVerifyForgotCode = new Button();
        internal StackPanel PanelForgotNewPasswordForm = new StackPanel();
        internal PasswordBox TxtForgotNewPassword = new PasswordBox();
        /// <summary>
        /// Of the two new-password boxes, only this confirmation box has a KeyDown handler.
        /// </summary>
        internal PasswordBox TxtForgotConfirmPassword = new PasswordBox();
        internal Button BtnSubmitNewPassword = new Button();
        internal ProgressBar AuthProgressBar = new ProgressBar();
        internal TextBlock TxtVersionAuth = new TextBlock();

        // Families
        internal ScrollViewer ViewFamilies = new ScrollViewer();
        /// <summary>
        /// ChipRecent, ChipFavorites, ChipPremium, ChipNew and ChipPersonalLibrary all share
        /// OnFilterChipClicked, so the sender identifies the chip. BtnFilterPopup has its own
        /// handler. ViewFamilies reports ScrollChanged, which fires when the offset, extent or
        /// viewport changes.
        /// </summary>
        internal Border ChipRecent = new Border();
        internal TextBlock TxtChipRecent = new TextBlock();
        internal Border ChipFavorites = new Border();
        internal TextBlock TxtChipFavorites = new TextBlock();
        internal Border ChipPremium = new Border();
        internal TextBlock TxtChipPremium = new TextBlock();
        internal Border ChipNew = new Border();
        internal TextBlock TxtChipNew = new TextBlock();
        internal Border BtnFilterPopup = new Border();
        internal TextBlock TxtFilterPopup = new TextBlock();
        internal Border BadgeActiveFiltersCount = new Border();
        internal TextBlock TxtActiveFiltersCount = new TextBlock();
        internal Border ChipPersonalLibrary = new Border();
        internal TextBlock TxtChipPersonalLibrary = new TextBlock();
        internal Border PersonalCategoriesContainer = new Border();
        internal StackPanel PersonalCategoriesStack = new StackPanel();
        /// <summary>
        /// A Popup renders in its own window above the page, so it is not clipped by the
        /// ScrollViewer that contains the families view.
        /// </summary>
        internal Popup PopupAdvancedFilters = new Popup();
        internal StackPanel PanelPopupCategoryList = new StackPanel();
        internal TextBlock TxtFiltersSummaryNotice = new TextBlock();
        /// <summary>
        /// SizeChanged fires whenever the WrapPanel's actual width or height changes, for example
        /// when the docked panel is resized.
        /// </summary>
        internal WrapPanel FamiliesGridContainer = new WrapPanel();
        internal ProgressBar CatalogLoadingProgress = new ProgressBar();

        // Home
        internal ScrollViewer ViewHome = new ScrollViewer();
        internal UserAvatarControl HomeUserAvatar = new UserAvatarControl();
        internal TextBlock TxtGreeting = new TextBlock();
        internal Border BadgeHomePlan = new Border();
        internal TextBlock TxtHomePlan = new TextBlock();
        internal TextBlock TxtHomeProfession = new TextBlock();
        /// <summary>
        /// Moving the pointer into and out of the banner calls HomeBanner_MouseEnter and
        /// HomeBanner_MouseLeave respectively.
        /// </summary>
        internal Border HomeBannerRoot = new Border();
        internal Grid BannerSlideViewport = new Grid();
        /// <summary>
        /// Each slide's TranslateTransform becomes its RenderTransform in InitializeComponent.
        /// Changing X, for example to the viewport width, shifts that slide sideways without
        /// changing layout, because render transforms are applied after layout.
        /// </summary>
        internal Grid Slide0 = new Grid();
        internal TranslateTransform Slide0Transform = new TranslateTransform();
        internal Grid Slide1 = new Grid();
        internal TranslateTransform Slide1Transform = new TranslateTransform();
        internal Grid Slide2 = new Grid();
        internal TranslateTransform Slide2Transform = new TranslateTransform();
        /// <summary>
        /// The three dots share OnSlideDotClicked, so the sender shows which slide dot was pressed.
        /// </summary>
        internal Border DotSlide0 = new Border();
        internal Border DotSlide1 = new Border();
        internal Border DotSlide2 = new Border();
        internal Border ProductivityTipContainer = new Border();
        internal Border TipImageContainer = new Border();
        internal Image ImgProductivityTip = new Image();
        internal TextBlock TxtTipTitle = new TextBlock();
        internal TextBlock TxtTipContent = new TextBlock();
        internal Button BtnTipAction = new Button();

        // Textures
        internal ScrollViewer ViewTextures = new ScrollViewer();
        internal StackPanel TextureCategoriesContainer = new StackPanel();
        /// <summary>
        /// ChipTexAll is the only texture category chip wired to TextureCategoryChip_MouseDown in
        /// InitializeComponent. Any other chip added to TextureCategoriesContainer needs that
        /// handler attached when it is created.
        /// </summary>
        internal Border ChipTexAll = new Border();
        internal Border TextureFavoritesSubFilterContainer = new Border();
        /// <summary>
        /// The three favourites sub-filter chips share OnTextureFavSubFilterClicked.
        /// </summary>
        internal Border SubChipFavAll = new Border();
        internal TextBlock TxtSubChipFavAll = new TextBlock();
        internal Border SubChipFavFree = new Border();
        internal TextBlock TxtSubChipFavFree = new TextBlock();
        internal Border SubChipFavPro = new Border();
        internal TextBlock TxtSubChipFavPro = new TextBlock();
        internal ProgressBar TexturesLoadingProgress = new ProgressBar();
        internal Border TexturesEmptyState = new Border();
        internal WrapPanel TexturesGridContainer = new WrapPanel();

        // Tools
        internal ScrollViewer ViewTools = new ScrollViewer();
        internal Border FeaturedToolCardBorder = new Border();
        internal TextBlock TxtFeaturedToolBadge = new TextBlock();
        internal TextBlock TxtFeaturedToolSubtitle = new TextBlock();
        internal TextBlock TxtFeaturedToolTitle = new TextBlock();
        internal TextBlock TxtFeaturedToolDesc = new TextBlock();
        internal Button BtnFeaturedToolAction = new Button();

        // Chroma tabs
        internal ScrollViewer ViewChromaTabs = new ScrollViewer();
        internal StackPanel ChromaStandardPanel = new StackPanel();
        /// <summary>
        /// Checking and unchecking both call OnStandardActiveChanged, so the handler runs on every
        /// toggle.
        /// </summary>
        internal CheckBox ChkStandardActive = new CheckBox();
        internal StackPanel StandardControlsContainer = new StackPanel();
        internal Button BtnShuffleStandardColors = new Button();
        /// <summary>
        /// Only Checked is subscribed on the two style buttons, so the handler runs once for the
        /// style being chosen and never for the one being cleared.
        /// </summary>
        internal RadioButton RdoStandardFullFill = new RadioButton();
        internal RadioButton RdoStandardBottomStrip = new RadioButton();
        internal StackPanel PanelStandardStripThickness = new StackPanel();
        internal TextBlock TxtStandardStripThicknessVal = new TextBlock();
        /// <summary>
        /// ValueChanged fires on every change to Value, including while dragging and when Value is
        /// set from code.
        /// </summary>
        internal Slider SliderStandardStripThickness = new Slider();
        internal StackPanel StandardCategoriesContainer = new StackPanel();
        internal StackPanel ChromaAdvancedPanel = new StackPanel();
        /// <summary>
        /// Like the standard box, both Checked and Unchecked call OnAdvancedActiveChanged.
        /// </summary>
        internal CheckBox ChkAdvancedActive = new CheckBox();
        internal StackPanel AdvancedRulesContainer = new StackPanel();
        internal StackPanel RulesListPanel = new StackPanel();
        internal Button BtnAddRule = new Button();
        internal TextBlock TxtAdvancedStripThicknessVal = new TextBlock();
        internal Slider SliderAdvancedStripThickness = new Slider();

        // NexClock
        internal ScrollViewer ViewNexClock = new ScrollViewer();
        /// <summary>
        /// The overview and profile tabs are Borders wired through MouseDown, each with its own
        /// handler.
        /// </summary>
        internal Border BtnNexClockTabOverview = new Border();
        internal TextBlock TextNexClockTabOverview = new TextBlock();
        internal Border BtnNexClockTabProfile = new Border();
        internal TextBlock TextNexClockTabProfile = new TextBlock();
        internal Ellipse DotLiveStatus = new Ellipse();
        internal TextBlock TextLiveSessionState = new TextBlock();
        internal TextBlock BadgeCurrentDocType = new TextBlock();
        internal TextBlock TextCurrentDocTitle = new TextBlock();
        internal Border BadgeCurrentActivity = new Border();
        internal TextBlock TextCurrentActivity = new TextBlock();
        internal TextBlock TextCurrentViewName = new TextBlock();
        internal TextBlock TextCurrentDocPath = new TextBlock();
        internal TextBlock TextCurrentSessionActive = new TextBlock();
        internal TextBlock TextCurrentSessionIdle = new TextBlock();
        internal StackPanel PanelNexClockOverview = new StackPanel();
        internal Button BtnToggleHeroMode = new Button();
        internal TextBlock TextToggleHeroModeIcon = new TextBlock();
        internal TextBlock TextToggleHeroModeLabel = new TextBlock();
        internal TextBlock TextNexClockAutodeskUser = new TextBlock();
        internal TextBlock TextNexClockTotalHours = new TextBlock();
        /// <summary>
        /// The play/pause button has its own handler and shares nothing with BtnFooterPauseResume.
        /// </summary>
        internal Button BtnHeroNexClockPlayPause = new Button();
        internal TextBlock IconHeroNexClockPlayPause = new TextBlock();
        internal TextBlock TextHeroNexClockPlayPause = new TextBlock();
        internal TextBlock TextNexClockTotalSessions = new TextBlock();
        internal StackPanel PanelHeroProductivityView = new StackPanel();
        /// <summary>
        /// As Grid columns, this pair divides its row by their Width values. For example, star
        /// widths of 3* and 1* give the active bar 75% and the idle bar 25%.
        /// </summary>
        internal ColumnDefinition ColNexClockActiveBar = new ColumnDefinition();
        internal ColumnDefinition ColNexClockIdleBar = new ColumnDefinition();
        internal TextBlock TextNexClockActiveDuration = new TextBlock();
        internal TextBlock TextNexClockIdleDuration = new TextBlock();
        internal StackPanel PanelHeroGoalsView = new StackPanel();
        internal TextBlock TextNexClockNextGoalLabel = new TextBlock();
        internal TextBlock TextNexClockGoalProgressPct = new TextBlock();
        /// <summary>
        /// This pair divides the goal row the same way. For example, widths of 2* and 8* show 20%
        /// progress.
        /// </summary>
        internal ColumnDefinition ColNexClockGoalProgressBar = new ColumnDefinition();
        internal ColumnDefinition ColNexClockGoalRemainingBar = new ColumnDefinition();
        internal Border BadgeMilestone10h = new Border();
        internal Border BadgeMilestone24h = new Border();
        internal Border BadgeMilestone100h = new Border();
        internal Border BadgeMilestone500h = new Border();
        internal Border BadgeMilestone1000h = new Border();
        internal StackPanel PanelNexClockVersions = new StackPanel();
        internal StackPanel PanelNexClockRecentSessions = new StackPanel();
        internal StackPanel PanelNexClockProfile = new StackPanel();
        internal TextBlock TextProfileAvatarInitial = new TextBlock();
        internal TextBlock TextProfileUserName = new TextBlock();
        internal TextBlock TextProfileProfession = new TextBlock();
        internal TextBlock TextProfileAutodeskUser = new TextBlock();
        internal TextBlock TextProfileEmail = new TextBlock();
        internal TextBlock TextProfileTotalHours = new TextBlock();
        internal TextBlock TextProfileTotalSessions = new TextBlock();
        internal TextBlock TextProfileProductivityPct = new TextBlock();
        internal StackPanel PanelNexClockWorkSessionsList = new StackPanel();

        // Personal library
        internal ScrollViewer ViewPersonalLibrary = new ScrollViewer();
        /// <summary>
        /// These two panels hold the disconnected and connected cloud states.
        /// </summary>
        internal StackPanel PanelCloudDisconnected = new StackPanel();
        internal StackPanel PanelCloudConnected = new StackPanel();
        internal Image ImgConnectedCloudIcon = new Image();
        internal TextBlock TxtConnectedCloudProvider = new TextBlock();
        internal TextBlock TxtConnectedCloudEmail = new TextBlock();
        internal TextBlock TxtConnectedLastSync = new TextBlock();
        internal TextBlock TxtConnectedItemsCount = new TextBlock();
        /// <summary>
        /// The sync button is wired directly to OnSyncPersonalDriveClicked.
        /// </summary>
        internal Button BtnSyncPersonalDrive = new Button();
        internal TextBlock TxtSyncStatusFeedback = new TextBlock();

        // Tutorials
        internal ScrollViewer ViewTutorials = new ScrollViewer();

        // Footer
        internal Grid FooterBar = new Grid();
        internal StackPanel FooterNexClockContainer = new StackPanel();
        /// <summary>
        /// The footer widget is a Border, so OnFooterNexClockClicked is reached through MouseDown.
        /// BtnFooterPauseResume has a separate Click handler.
        /// </summary>
        internal Border FooterNexClockWidget = new Border();
        internal TextBlock TextFooterNexClockTitle = new TextBlock();
        internal TextBlock TextFooterSessionActive = new TextBlock();
        internal TextBlock TextFooterSessionIdle = new TextBlock();
        internal TextBlock TextFooterTotalDuration = new TextBlock();
        internal TextBlock TextFooterTotalActive = new TextBlock();
        internal TextBlock TextFooterTotalIdle = new TextBlock();
        internal Button BtnFooterPauseResume = new Button();
        internal TextBlock TxtVersionMain = new TextBlock();
        /// <summary>
        /// The bug-report link is a TextBlock clicked through MouseDown, not a Hyperlink.
        /// </summary>
        internal TextBlock TxtReportBugLink = new TextBlock();

        // Color picker
        internal Popup ColorPickerPopup = new Popup();
        internal WrapPanel PaletteColorsPanel = new WrapPanel();
        /// <summary>
        /// Applying a hex value goes through a local button wired to OnApplyCustomHexClicked, not
        /// through a key handler on this box.
        /// </summary>
        internal TextBox TxtCustomHex = new TextBox();

        /// <summary>
        /// Attaches handlers to the fields and to a set of controls created here as locals, such as
        /// back buttons, quick-access Borders, hyperlinks and the custom-hex apply button. Those
        /// locals are held by no field, so the handler link is their only tie to the page. The tab,
        /// chip, category and tutorial ScrollViewers all share TabMenu_PreviewMouseWheel, which
        /// runs before the ScrollViewer handles the wheel itself. Each += adds a subscription, so
        /// calling this method twice would run every handler twice per event.
        /// </summary>
        private void InitializeComponent()
        {
            // Header
            TxtGlobalSearch.GotFocus += TxtGlobalSearch_GotFocus;
            TxtGlobalSearch.LostFocus += TxtGlobalSearch_LostFocus;
            TxtGlobalSearch.TextChanged += TxtGlobalSearch_TextChanged;
            TxtGlobalSearch.KeyDown += TxtGlobalSearch_KeyDown;
            BtnClearSearch.MouseDown += BtnClearSearch_MouseDown;
            var notificationIcon = new Border();
            notificationIcon.MouseDown += OnNotificationIconClicked;

            // Main navigation
            var mainTabsScroll = new ScrollViewer();
            mainTabsScroll.PreviewMouseWheel += TabMenu_PreviewMouseWheel;
            TabHome.MouseDown += OnTabClicked;
            TabFamilies.MouseDown += OnTabClicked;
            TabTextures.MouseDown += OnTabClicked;
            TabTools.MouseDown += OnTabClicked;
            TabTutorials.MouseDown += OnTabClicked;

            // Chroma tabs navigation
            var chromaTabsScroll = new ScrollViewer();
            chromaTabsScroll.PreviewMouseWheel += TabMenu_PreviewMouseWheel;
            TabChromaStandard.MouseDown += OnChromaStandardTabClicked;
            TabChromaAdvanced.MouseDown += OnChromaAdvancedTabClicked;
            BtnChromaSave.Click += OnChromaSaveClicked;
            BtnChromaExit.Click += OnChromaExitClicked;

            // NexClock navigation
            var btnNexClockBack = new Button();
            btnNexClockBack.Click += OnNexClockBackClicked;
            ChkNexClockActive.Checked += OnNexClockActiveChanged;
            ChkNexClockActive.Unchecked += OnNexClockActiveChanged;

            // Personal library navigation
            var btnPersonalLibraryBack = new Button();
            btnPersonalLibraryBack.Click += OnPersonalLibraryBackClicked;
            var btnPersonalLibraryNavHelp = new Button();
            btnPersonalLibraryNavHelp.Click += OnPersonalLibraryHelpClicked;

            // Authentication
            BtnTabLogin.MouseDown += OnSwitchToLoginClicked;
            BtnTabRegister.MouseDown += OnSwitchToRegisterClicked;
            var txtForgotPassword = new TextBlock();
            txtForgotPassword.MouseDown += OnForgotPasswordClicked;
            TxtLoginPassword.KeyDown += TxtLoginPassword_KeyDown;
            BtnSubmitLogin.Click += OnLoginSubmitClicked;
            TxtRegisterConfirmPassword.KeyDown += TxtRegisterPassword_KeyDown;
            var linkTermsOfUse = new Hyperlink();
            linkTermsOfUse.Click += OnTermsOfUseClicked;
            var linkPrivacyPolicy = new Hyperlink();
            linkPrivacyPolicy.Click += OnPrivacyPolicyClicked;
            BtnSubmitRegister.Click += OnRegisterSubmitClicked;
            var btnConfirmationDone = new Button();
            btnConfirmationDone.Click += OnConfirmationDoneClicked;
            var btnConfirmationBackToLogin = new Button();
            btnConfirmationBackToLogin.Click += OnSwitchToLoginClicked;
            TxtForgotCode.PreviewTextInput += TxtForgotCode_PreviewTextInput;
            TxtForgotCode.KeyDown += TxtForgotCode_KeyDown;
            BtnResendForgotCode.MouseDown += OnResendForgotCodeClicked;
            BtnVerifyForgotCode.Click += OnVerifyForgotCodeClicked;
            var btnCancelRecoveryCode = new Button();
            btnCancelRecoveryCode.Click += OnCancelRecoveryClicked;
            TxtForgotConfirmPassword.KeyDown += TxtForgotConfirmPassword_KeyDown;
            BtnSubmitNewPassword.Click += OnSubmitNewPasswordClicked;
            var btnCancelRecoveryPassword = new Button();
            btnCancelRecoveryPassword.Click += OnCancelRecoveryClicked;

            // Families
            ViewFamilies.ScrollChanged += ViewFamilies_ScrollChanged;
            var familyChipsScroll = new ScrollViewer();
            familyChipsScroll.PreviewMouseWheel += TabMenu_PreviewMouseWheel;
            ChipRecent.MouseDown += OnFilterChipClicked;
            ChipFavorites.MouseDown += OnFilterChipClicked;
            ChipPremium.MouseDown += OnFilterChipClicked;
            ChipNew.MouseDown += OnFilterChipClicked;
            BtnFilterPopup.MouseDown += BtnFilterPopup_MouseDown;
            ChipPersonalLibrary.MouseDown += OnFilterChipClicked;
            var personalCategoriesScroll = new ScrollViewer();
            personalCategoriesScroll.PreviewMouseWheel += TabMenu_PreviewMouseWheel;
            var btnCloseFilterPopup = new Border();
            btnCloseFilterPopup.MouseDown += BtnCloseFilterPopup_MouseDown;
            var btnClearCategoryFilters = new Button();
            btnClearCategoryFilters.Click += BtnClearCategoryFilters_Click;
            FamiliesGridContainer.SizeChanged += FamiliesGridContainer_SizeChanged;

            // Home
            HomeBannerRoot.MouseEnter += HomeBanner_MouseEnter;
            HomeBannerRoot.MouseLeave += HomeBanner_MouseLeave;
            Slide0.RenderTransform = Slide0Transform;
            Slide1.RenderTransform = Slide1Transform;
            Slide2.RenderTransform = Slide2Transform;
            var btnExploreNewFamilies = new Button();
            btnExploreNewFamilies.Click += OnExploreNewFamiliesClicked;
            var btnExploreTextures = new Button();
            btnExploreTextures.Click += OnExploreTexturesClicked;
            var btnActivateChromaTabs = new Button();
            btnActivateChromaTabs.Click += OnActivateChromaTabsClicked;
            DotSlide0.MouseDown += OnSlideDotClicked;
            DotSlide1.MouseDown += OnSlideDotClicked;
            DotSlide2.MouseDown += OnSlideDotClicked;
            var quickAccessFamilies = new Border();
            quickAccessFamilies.MouseDown += OnQuickAccessFamiliesClicked;
            var quickAccessTextures = new Border();
            quickAccessTextures.MouseDown += OnQuickAccessTexturesClicked;
            var quickAccessTools = new Border();
            quickAccessTools.MouseDown += OnQuickAccessToolsClicked;
            var quickAccessTutorials = new Border();
            quickAccessTutorials.MouseDown += OnQuickAccessTutorialsClicked;
            BtnTipAction.Click += OnTipActionClicked;

            // Textures
            var textureCategoriesScroll = new ScrollViewer();
            textureCategoriesScroll.PreviewMouseWheel += TabMenu_PreviewMouseWheel;
            ChipTexAll.MouseDown += TextureCategoryChip_MouseDown;
            SubChipFavAll.MouseDown += OnTextureFavSubFilterClicked;
            SubChipFavFree.MouseDown += OnTextureFavSubFilterClicked;
            SubChipFavPro.MouseDown += OnTextureFavSubFilterClicked;

            // Tools
            BtnFeaturedToolAction.Click += OnFeaturedToolActionClicked;
            var btnOpenPersonalLibrary = new Button();
            btnOpenPersonalLibrary.Click += OnOpenPersonalLibraryClicked;
            var btnOpenChromaTabs = new Button();
            btnOpenChromaTabs.Click += OnOpenChromaTabsClicked;
            var btnOpenNexClock = new Button();
            btnOpenNexClock.Click += OnOpenNexClockClicked;

            // Chroma tabs
            ChkStandardActive.Checked += OnStandardActiveChanged;
            ChkStandardActive.Unchecked += OnStandardActiveChanged;
            BtnShuffleStandardColors.Click += OnShuffleStandardColorsClicked;
            RdoStandardFullFill.Checked += OnStandardStyleChanged;
            RdoStandardBottomStrip.Checked += OnStandardStyleChanged;
            SliderStandardStripThickness.ValueChanged += OnStandardStripThicknessValueChanged;
            var btnStandardTutorial = new Button();
            btnStandardTutorial.Click += OnChromaTutorialClicked;
            ChkAdvancedActive.Checked += OnAdvancedActiveChanged;
            ChkAdvancedActive.Unchecked += OnAdvancedActiveChanged;
            BtnAddRule.Click += OnAddRuleClicked;
            SliderAdvancedStripThickness.ValueChanged += OnAdvancedStripThicknessValueChanged;
            var btnAdvancedTutorial = new Button();
            btnAdvancedTutorial.Click += OnChromaTutorialClicked;

            // NexClock
            BtnNexClockTabOverview.MouseDown += OnNexClockTabOverviewClicked;
            BtnNexClockTabProfile.MouseDown += OnNexClockTabProfileClicked;
            BtnToggleHeroMode.Click += OnToggleHeroModeClicked;
            BtnHeroNexClockPlayPause.Click += OnHeroNexClockPlayPauseClicked;

            // Personal library
            var btnConnectGoogleDrive = new Button();
            btnConnectGoogleDrive.Click += OnConnectGoogleDriveClicked;
            var btnConnectDropbox = new Button();
            btnConnectDropbox.Click += OnConnectDropboxClicked;
            var linkPersonalLibraryHelp = new Hyperlink();
            linkPersonalLibraryHelp.Click += OnPersonalLibraryHelpClicked;
            var btnDisconnectCloud = new Button();
            btnDisconnectCloud.Click += OnDisconnectCloudClicked;
            BtnSyncPersonalDrive.Click += OnSyncPersonalDriveClicked;
            var btnOpenCloudFolder = new Button();
            btnOpenCloudFolder.Click += OnOpenCloudFolderClicked;
            var btnGoToPersonalLibraryFamilies = new Button();
            btnGoToPersonalLibraryFamilies.Click += OnGoToPersonalLibraryFamiliesClicked;
            var btnPersonalLibraryHelp = new Button();
            btnPersonalLibraryHelp.Click += OnPersonalLibraryHelpClicked;

            // Tutorials
            var tutorialsScroll = new ScrollViewer();
            tutorialsScroll.PreviewMouseWheel += TabMenu_PreviewMouseWheel;
            var btnWatchPersonalLibraryTutorial = new Button();
            btnWatchPersonalLibraryTutorial.Click += OnWatchPersonalLibraryTutorialClicked;

            // Footer
            FooterNexClockWidget.MouseDown += OnFooterNexClockClicked;
            BtnFooterPauseResume.Click += OnFooterPauseResumeClicked;
            TxtReportBugLink.MouseDown += OnReportBugClicked;

            // Color picker
            var btnApplyCustomHex = new Button();
            btnApplyCustomHex.Click += OnApplyCustomHexClicked;
        }
    }
}
