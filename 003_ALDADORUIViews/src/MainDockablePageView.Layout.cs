/*
 * Declares the page's named controls as internal fields, each created with a new instance when the
 * page object is built, wires them to the page's event handlers in InitializeComponent and then
 * builds the page's visual tree from them there, in code, ending by setting the page's Content. The
 * fields are grouped into header, main tab bar, the ChromaTabs, NexClock and personal-library
 * sub-bars, sign-in and password recovery, families, home, textures, tools, ChromaTabs settings,
 * NexClock, personal library, tutorials, footer and colour picker. InitializeComponent attaches
 * handlers for clicks, key presses, focus, scrolling, resizing and value changes, and several
 * controls share a single handler. The layout is a DockPanel: header, the four navigation bars,
 * the footer, and a Grid that stacks every view so that SwitchTab and the mode methods only toggle
 * their Visibility.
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
        /// attaches the handlers and the three slide transforms, then gives each control its
        /// starting text and places it once in the page's visual tree.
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
        /// <summary>
        /// Collapsed at start and placed in the same single-cell Grid as SearchBoxContainer. Each
        /// header title therefore overlays the search box area, and only the Visibility set by code
        /// decides which one is seen.
        /// </summary>
        internal TextBlock HeaderChromaTabsTitle = new TextBlock();
        /// <summary>
        /// Starts as "⏱ NexClock", bold at size 15, and is hidden like the ChromaTabs title beside
        /// it.
        /// </summary>
        internal TextBlock HeaderNexClockTitle = new TextBlock();
        /// <summary>
        /// Starts collapsed and aligned top-right inside the bell's Grid. Its negative top and
        /// right margins (−6 and −8) push it past the bell's corner, so it overlaps the icon.
        /// </summary>
        internal Border HeaderNotificationBadge = new Border();
        /// <summary>
        /// Starts with empty text, so showing a count only needs this text and the badge's
        /// Visibility changed.
        /// </summary>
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
        /// <summary>
        /// The Rectangle draws no shape of its own. Tab sets its OpacityMask to the house path, so
        /// only the path area shows, painted with the Fill, which starts as a TextSecondaryBrush
        /// resource reference.
        /// </summary>
        internal Rectangle IconHome = new Rectangle();
        /// <summary>
        /// Starts as "Início", centred under the icon with a 4 px gap before the underline.
        /// </summary>
        internal TextBlock TextHome = new TextBlock();
        /// <summary>
        /// A 2 px Border with a transparent background, so it holds its height in the layout from
        /// the start and a later background change shows it without shifting the tab.
        /// </summary>
        internal Border LineHome = new Border();
        /// <summary>
        /// Tab gives this Border the Tag "Families". The other main tabs carry "Home", "Textures",
        /// "Tools" and "Tutorials" the same way.
        /// </summary>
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
        /// <summary>
        /// Built through Tab with no icon and no tag, so its Tag stays null. It is wired to its own
        /// MouseDown handler instead of a shared one that reads a Tag.
        /// </summary>
        internal Border TabChromaStandard = new Border();
        internal TextBlock TextChromaStandard = new TextBlock();
        /// <summary>
        /// The same 2 px transparent underline as the main tabs use.
        /// </summary>
        internal Border LineChromaStandard = new Border();
        internal Border TabChromaAdvanced = new Border();
        internal TextBlock TextChromaAdvanced = new TextBlock();
        internal Border LineChromaAdvanced = new Border();
        /// <summary>
        /// Docked right in the bar's DockPanel, beside the horizontally scrolled tab row rather
        /// than inside it, so the save and exit buttons stay in place when the tabs scroll.
        /// </summary>
        internal Button BtnChromaSave = new Button();
        internal Button BtnChromaExit = new Button();

        // NexClock navigation
        internal Border NexClockNavBar = new Border();
        /// <summary>
        /// An 8 × 8 dot whose Fill is a resource reference to TextMutedBrush. Assigning Fill
        /// directly later replaces that reference.
        /// </summary>
        internal Ellipse DotNexClockStatus = new Ellipse();
        /// <summary>
        /// Starts as "Desativado" in TextSecondaryBrush, next to the back button and the dot.
        /// </summary>
        internal TextBlock TextNexClockStatus = new TextBlock();
        /// <summary>
        /// Both Checked and Unchecked go to OnNexClockActiveChanged. The event arguments carry no
        /// checked state, so the box's own IsChecked holds the new value.
        /// </summary>
        internal CheckBox ChkNexClockActive = new CheckBox();

        // Personal library navigation
        internal Border PersonalLibraryNavBar = new Border();
        /// <summary>
        /// Bold at size 13 beside the back button, while the help button is docked to the right.
        /// </summary>
        internal TextBlock TxtPersonalLibraryNavTitle = new TextBlock();

        // Authentication
        internal ScrollViewer ViewAuth = new ScrollViewer();
        /// <summary>
        /// Starts as "Acesse sua Conta ALDADOR", and the subtitle below it starts empty.
        /// </summary>
        internal TextBlock TxtAuthTitle = new TextBlock();
        internal TextBlock TxtAuthSubtitle = new TextBlock();
        /// <summary>
        /// Holds a one-row UniformGrid, so the login and register tabs always get equal widths.
        /// </summary>
        internal Border PanelAuthTabs = new Border();
        /// <summary>
        /// Like the register tab, it gets a transparent Background, which makes the whole padded
        /// Border hit-testable for MouseDown rather than only its text.
        /// </summary>
        internal Border BtnTabLogin = new Border();
        /// <summary>
        /// A MouseDown on the login tab Border and a Click on the confirmation card's back button
        /// both reach OnSwitchToLoginClicked. The handler's argument type therefore has to fit both
        /// the mouse-button and the routed-event delegate.
        /// </summary>
        internal TextBlock TxtTabLogin = new TextBlock();
        /// <summary>
        /// Its label starts in TextSecondaryBrush while the login label uses AccentBrush, which
        /// matches the login form being the one shown at start.
        /// </summary>
        internal Border BtnTabRegister = new Border();
        internal TextBlock TxtTabRegister = new TextBlock();
        /// <summary>
        /// Starts collapsed with an AccentLightBrush background. The success banner below uses
        /// SurfaceBrush, and each banner holds one TextBlock that starts empty.
        /// </summary>
        internal Border AuthErrorBanner = new Border();
        internal TextBlock TxtAuthError = new TextBlock();
        internal Border AuthSuccessBanner = new Border();
        internal TextBlock TxtAuthSuccess = new TextBlock();
        /// <summary>
        /// The only auth panel left visible at start. The register, confirmation, code and
        /// new-password panels are collapsed in the same stack, directly after it.
        /// </summary>
        internal StackPanel PanelLoginForm = new StackPanel();
        /// <summary>
        /// Field puts an 11-size caption above the box and gives the box padding plus
        /// resource-backed background and border brushes.
        /// </summary>
        internal TextBox TxtLoginEmail = new TextBox();
        /// <summary>
        /// PasswordBox exposes its text through the Password property, not Text. The login password
        /// box's KeyDown goes to TxtLoginPassword_KeyDown, while the email box has no key handler.
        /// </summary>
        internal PasswordBox TxtLoginPassword = new PasswordBox();
        /// <summary>
        /// Stretched to the panel width, like the other submit and cancel buttons built with the
        /// stretch flag.
        /// </summary>
        internal Button BtnSubmitLogin = new Button();
        /// <summary>
        /// Its children come in this order: full name, e-mail, password, confirmation, the terms
        /// row, then the submit button.
        /// </summary>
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
        /// <summary>
        /// Docked left of a TextBlock whose inlines mix plain runs with the terms and privacy
        /// Hyperlinks, so the box sits beside the wrapped sentence.
        /// </summary>
        internal CheckBox ChkAcceptTerms = new CheckBox();
        internal Button BtnSubmitRegister = new Button();
        /// <summary>
        /// Shows the target e-mail between two fixed texts, followed by the done and back-to-login
        /// buttons.
        /// </summary>
        internal StackPanel PanelConfirmationCard = new StackPanel();
        internal TextBlock TxtConfirmationTargetEmail = new TextBlock();
        internal StackPanel PanelForgotCodeForm = new StackPanel();
        /// <summary>
        /// Starts empty and sits under the fixed "Código enviado para:" label.
        /// </summary>
        internal TextBlock TxtForgotCodeEmail = new TextBlock();
        /// <summary>
        /// PreviewTextInput runs before typed text is inserted, so its handler can refuse
        /// characters by marking the event handled. The box also has a KeyDown handler.
        /// </summary>
        internal TextBox TxtForgotCode = new TextBox();
        /// <summary>
        /// Starts empty in AccentBrush, between the code box and the resend link.
        /// </summary>
        internal TextBlock TxtForgotTimer = new TextBlock();
        /// <summary>
        /// The resend link is a TextBlock, so it responds through MouseDown rather than a Click
        /// event.
        /// </summary>
        internal TextBlock BtnResendForgotCode = new TextBlock();
        internal Button BtnVerifyForgotCode = new Button();
        internal StackPanel PanelForgotNewPasswordForm = new StackPanel();
        /// <summary>
        /// Captioned "Nova senha" by Field, and no key handler is attached to it.
        /// </summary>
        internal PasswordBox TxtForgotNewPassword = new PasswordBox();
        /// <summary>
        /// Of the two new-password boxes, only this confirmation box has a KeyDown handler.
        /// </summary>
        internal PasswordBox TxtForgotConfirmPassword = new PasswordBox();
        /// <summary>
        /// Followed by a stretched cancel button that shares OnCancelRecoveryClicked with the code
        /// panel's cancel button.
        /// </summary>
        internal Button BtnSubmitNewPassword = new Button();
        /// <summary>
        /// Busy makes it indeterminate, 3 px high and collapsed, so showing activity only needs its
        /// Visibility switched.
        /// </summary>
        internal ProgressBar AuthProgressBar = new ProgressBar();
        /// <summary>
        /// Starts empty, in TextMutedBrush, as the last element of the auth stack.
        /// </summary>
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
        /// <summary>
        /// Chip sets each family chip's Tag: "Recentes", "Favoritas", "Premium", "Novas" and
        /// "PersonalLibrary". The favourite heart handler compares the selected filter with the
        /// same "Favoritas" string.
        /// </summary>
        internal TextBlock TxtChipRecent = new TextBlock();
        internal Border ChipFavorites = new Border();
        internal TextBlock TxtChipFavorites = new TextBlock();
        internal Border ChipPremium = new Border();
        internal TextBlock TxtChipPremium = new TextBlock();
        internal Border ChipNew = new Border();
        internal TextBlock TxtChipNew = new TextBlock();
        /// <summary>
        /// Boxed with the "☰ Categorias" label and the count badge in one row, then made clickable
        /// with a tooltip.
        /// </summary>
        internal Border BtnFilterPopup = new Border();
        internal TextBlock TxtFilterPopup = new TextBlock();
        /// <summary>
        /// Starts collapsed inside the filter button, with the text "0".
        /// </summary>
        internal Border BadgeActiveFiltersCount = new Border();
        internal TextBlock TxtActiveFiltersCount = new TextBlock();
        /// <summary>
        /// The only family chip collapsed at start.
        /// </summary>
        internal Border ChipPersonalLibrary = new Border();
        internal TextBlock TxtChipPersonalLibrary = new TextBlock();
        /// <summary>
        /// Collapsed at start. It wraps a horizontally scrolling viewer around
        /// PersonalCategoriesStack, which is given horizontal orientation.
        /// </summary>
        internal Border PersonalCategoriesContainer = new Border();
        internal StackPanel PersonalCategoriesStack = new StackPanel();
        /// <summary>
        /// A Popup renders in its own window above the page, so it is not clipped by the
        /// ScrollViewer that contains the families view.
        /// </summary>
        internal Popup PopupAdvancedFilters = new Popup();
        /// <summary>
        /// Sits in a ScrollViewer capped at 300 px inside a 280 px wide popup, so a long category
        /// list scrolls inside the popup.
        /// </summary>
        internal StackPanel PanelPopupCategoryList = new StackPanel();
        /// <summary>
        /// Starts empty, in TextMutedBrush, under the popup's title row.
        /// </summary>
        internal TextBlock TxtFiltersSummaryNotice = new TextBlock();
        /// <summary>
        /// SizeChanged fires whenever the WrapPanel's actual width or height changes, for example
        /// when the docked panel is resized.
        /// </summary>
        internal WrapPanel FamiliesGridContainer = new WrapPanel();
        /// <summary>
        /// Placed after the card grid and collapsed by Busy.
        /// </summary>
        internal ProgressBar CatalogLoadingProgress = new ProgressBar();

        // Home
        internal ScrollViewer ViewHome = new ScrollViewer();
        /// <summary>
        /// Sized 48 × 48, against 30 × 30 for the header avatar.
        /// </summary>
        internal UserAvatarControl HomeUserAvatar = new UserAvatarControl();
        /// <summary>
        /// Starts as "Olá, Projetista!" in bold at size 18.
        /// </summary>
        internal TextBlock TxtGreeting = new TextBlock();
        /// <summary>
        /// Starts with the text "Free" on an AccentLightBrush background.
        /// </summary>
        internal Border BadgeHomePlan = new Border();
        internal TextBlock TxtHomePlan = new TextBlock();
        internal TextBlock TxtHomeProfession = new TextBlock();
        /// <summary>
        /// Moving the pointer into and out of the banner calls HomeBanner_MouseEnter and
        /// HomeBanner_MouseLeave respectively.
        /// </summary>
        internal Border HomeBannerRoot = new Border();
        /// <summary>
        /// Fixed at 135 px high with ClipToBounds on, so a slide moved outside the viewport by its
        /// transform is cut off instead of drawing over nearby content.
        /// </summary>
        internal Grid BannerSlideViewport = new Grid();
        /// <summary>
        /// Each slide's TranslateTransform becomes its RenderTransform in InitializeComponent.
        /// Changing X, for example to the viewport width, shifts that slide sideways without
        /// changing layout, because render transforms are applied after layout.
        /// </summary>
        internal Grid Slide0 = new Grid();
        /// <summary>
        /// Slide0 starts visible while Slide1 and Slide2 are collapsed. All three sit in the
        /// viewport Grid's single cell, so they overlap.
        /// </summary>
        internal TranslateTransform Slide0Transform = new TranslateTransform();
        internal Grid Slide1 = new Grid();
        internal TranslateTransform Slide1Transform = new TranslateTransform();
        internal Grid Slide2 = new Grid();
        internal TranslateTransform Slide2Transform = new TranslateTransform();
        /// <summary>
        /// The three dots share OnSlideDotClicked, so the sender shows which slide dot was pressed.
        /// </summary>
        internal Border DotSlide0 = new Border();
        /// <summary>
        /// Dot gives the three dots the string Tags "0", "1" and "2", a 5 px size and a
        /// TextMutedBrush fill.
        /// </summary>
        internal Border DotSlide1 = new Border();
        internal Border DotSlide2 = new Border();
        /// <summary>
        /// Holds a fixed heading, the image container, the title, the content text and the action
        /// button.
        /// </summary>
        internal Border ProductivityTipContainer = new Border();
        /// <summary>
        /// Collapsed at start. It wraps the tip image, whose MaxHeight is 140.
        /// </summary>
        internal Border TipImageContainer = new Border();
        internal Image ImgProductivityTip = new Image();
        internal TextBlock TxtTipTitle = new TextBlock();
        internal TextBlock TxtTipContent = new TextBlock();
        /// <summary>
        /// Collapsed, with empty content, at start.
        /// </summary>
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
        /// <summary>
        /// Collapsed at start. It wraps a row of the three sub-filter chips.
        /// </summary>
        internal Border TextureFavoritesSubFilterContainer = new Border();
        /// <summary>
        /// The three favourites sub-filter chips share OnTextureFavSubFilterClicked.
        /// </summary>
        internal Border SubChipFavAll = new Border();
        /// <summary>
        /// SubChip tags these chips "FavAll", "FavFree" and "FavPro". Only FavAll starts with the
        /// active style and a bold AccentBrush label.
        /// </summary>
        internal TextBlock TxtSubChipFavAll = new TextBlock();
        internal Border SubChipFavFree = new Border();
        internal TextBlock TxtSubChipFavFree = new TextBlock();
        internal Border SubChipFavPro = new Border();
        internal TextBlock TxtSubChipFavPro = new TextBlock();
        /// <summary>
        /// Collapsed by Busy and placed above the empty-state box and the grid.
        /// </summary>
        internal ProgressBar TexturesLoadingProgress = new ProgressBar();
        /// <summary>
        /// Collapsed at start, and holds a fixed "no texture found" message.
        /// </summary>
        internal Border TexturesEmptyState = new Border();
        /// <summary>
        /// The last child of the textures view, after the empty state.
        /// </summary>
        internal WrapPanel TexturesGridContainer = new WrapPanel();

        // Tools
        internal ScrollViewer ViewTools = new ScrollViewer();
        /// <summary>
        /// A SurfaceBrush box holding the badge row, the title, the description and the action
        /// button.
        /// </summary>
        internal Border FeaturedToolCardBorder = new Border();
        /// <summary>
        /// Starts as "DESTAQUE", and the subtitle beside it starts as "Leitor de Template".
        /// </summary>
        internal TextBlock TxtFeaturedToolBadge = new TextBlock();
        internal TextBlock TxtFeaturedToolSubtitle = new TextBlock();
        internal TextBlock TxtFeaturedToolTitle = new TextBlock();
        /// <summary>
        /// Starts empty, while the title above it starts with fixed text.
        /// </summary>
        internal TextBlock TxtFeaturedToolDesc = new TextBlock();
        internal Button BtnFeaturedToolAction = new Button();

        // Chroma tabs
        internal ScrollViewer ViewChromaTabs = new ScrollViewer();
        /// <summary>
        /// Visible at start while ChromaAdvancedPanel is collapsed. Both panels sit in the same
        /// stack of the ChromaTabs view.
        /// </summary>
        internal StackPanel ChromaStandardPanel = new StackPanel();
        /// <summary>
        /// Checking and unchecking both call OnStandardActiveChanged, so the handler runs on every
        /// toggle.
        /// </summary>
        internal CheckBox ChkStandardActive = new CheckBox();
        /// <summary>
        /// Holds, in order, the style radio row, the thickness panel, the shuffle button, an
        /// open-views label and StandardCategoriesContainer.
        /// </summary>
        internal StackPanel StandardControlsContainer = new StackPanel();
        internal Button BtnShuffleStandardColors = new Button();
        /// <summary>
        /// Only Checked is subscribed on the two style buttons, so the handler runs once for the
        /// style being chosen and never for the one being cleared.
        /// </summary>
        internal RadioButton RdoStandardFullFill = new RadioButton();
        /// <summary>
        /// Shares the GroupName "ChromaStandardStyle" with the full-fill button, so checking one
        /// unchecks the other. Neither button is checked here.
        /// </summary>
        internal RadioButton RdoStandardBottomStrip = new RadioButton();
        /// <summary>
        /// Collapsed at start.
        /// </summary>
        internal StackPanel PanelStandardStripThickness = new StackPanel();
        /// <summary>
        /// Starts as "4 px" independently, since the slider's Value is not set here.
        /// </summary>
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
        /// <summary>
        /// Holds RulesListPanel, the add-rule button, the thickness row and slider, and
        /// ColorPickerPopup.
        /// </summary>
        internal StackPanel AdvancedRulesContainer = new StackPanel();
        /// <summary>
        /// ColorPickerPopup is placed centred on this panel.
        /// </summary>
        internal StackPanel RulesListPanel = new StackPanel();
        internal Button BtnAddRule = new Button();
        /// <summary>
        /// Starts as "4 px", like the standard thickness label.
        /// </summary>
        internal TextBlock TxtAdvancedStripThicknessVal = new TextBlock();
        /// <summary>
        /// Like the standard slider, it is limited to 1–12 and snaps to whole steps.
        /// </summary>
        internal Slider SliderAdvancedStripThickness = new Slider();

        // NexClock
        internal ScrollViewer ViewNexClock = new ScrollViewer();
        /// <summary>
        /// The overview and profile tabs are Borders wired through MouseDown, each with its own
        /// handler.
        /// </summary>
        internal Border BtnNexClockTabOverview = new Border();
        /// <summary>
        /// The overview tab's box starts with CardBrush and the profile tab's with SurfaceBrush, so
        /// the overview looks selected at start.
        /// </summary>
        internal TextBlock TextNexClockTabOverview = new TextBlock();
        internal Border BtnNexClockTabProfile = new Border();
        internal TextBlock TextNexClockTabProfile = new TextBlock();
        /// <summary>
        /// The same 8 × 8 muted dot as the NexClock bar's status dot. The state text beside it
        /// starts empty.
        /// </summary>
        internal Ellipse DotLiveStatus = new Ellipse();
        internal TextBlock TextLiveSessionState = new TextBlock();
        /// <summary>
        /// A TextBlock, not a Border, shown in AccentBrush before the document title.
        /// </summary>
        internal TextBlock BadgeCurrentDocType = new TextBlock();
        /// <summary>
        /// Starts as "Sem Documento Ativo".
        /// </summary>
        internal TextBlock TextCurrentDocTitle = new TextBlock();
        /// <summary>
        /// A SurfaceBrush box around TextCurrentActivity, which starts empty.
        /// </summary>
        internal Border BadgeCurrentActivity = new Border();
        internal TextBlock TextCurrentActivity = new TextBlock();
        internal TextBlock TextCurrentViewName = new TextBlock();
        internal TextBlock TextCurrentDocPath = new TextBlock();
        /// <summary>
        /// Shares one row with TextCurrentSessionIdle, each after its "Ativo:" or "Ocioso:" label.
        /// </summary>
        internal TextBlock TextCurrentSessionActive = new TextBlock();
        internal TextBlock TextCurrentSessionIdle = new TextBlock();
        /// <summary>
        /// Visible at start, while PanelNexClockProfile is collapsed in the same view.
        /// </summary>
        internal StackPanel PanelNexClockOverview = new StackPanel();
        /// <summary>
        /// Its content is a row of TextToggleHeroModeIcon ("🎯") and TextToggleHeroModeLabel
        /// ("Metas"). Btn receives null text, so that row stays as the content.
        /// </summary>
        internal Button BtnToggleHeroMode = new Button();
        internal TextBlock TextToggleHeroModeIcon = new TextBlock();
        internal TextBlock TextToggleHeroModeLabel = new TextBlock();
        internal TextBlock TextNexClockAutodeskUser = new TextBlock();
        /// <summary>
        /// Starts empty, in bold at size 24.
        /// </summary>
        internal TextBlock TextNexClockTotalHours = new TextBlock();
        /// <summary>
        /// The play/pause button has its own handler and shares nothing with BtnFooterPauseResume.
        /// </summary>
        internal Button BtnHeroNexClockPlayPause = new Button();
        /// <summary>
        /// The content row starts with "⏸" and "Pausar", and Btn receives null text so the row is
        /// kept.
        /// </summary>
        internal TextBlock IconHeroNexClockPlayPause = new TextBlock();
        internal TextBlock TextHeroNexClockPlayPause = new TextBlock();
        /// <summary>
        /// Starts empty in TextMutedBrush, under the total hours.
        /// </summary>
        internal TextBlock TextNexClockTotalSessions = new TextBlock();
        /// <summary>
        /// Visible at start, while PanelHeroGoalsView is collapsed.
        /// </summary>
        internal StackPanel PanelHeroProductivityView = new StackPanel();
        /// <summary>
        /// As Grid columns, this pair divides its row by their Width values. For example, star
        /// widths of 3* and 1* give the active bar 75% and the idle bar 25%.
        /// </summary>
        internal ColumnDefinition ColNexClockActiveBar = new ColumnDefinition();
        /// <summary>
        /// The active bar Border is green and the idle bar Border amber. Meter puts the idle bar in
        /// column 1.
        /// </summary>
        internal ColumnDefinition ColNexClockIdleBar = new ColumnDefinition();
        internal TextBlock TextNexClockActiveDuration = new TextBlock();
        internal TextBlock TextNexClockIdleDuration = new TextBlock();
        internal StackPanel PanelHeroGoalsView = new StackPanel();
        /// <summary>
        /// Starts empty, after the "Próxima meta:" label.
        /// </summary>
        internal TextBlock TextNexClockNextGoalLabel = new TextBlock();
        internal TextBlock TextNexClockGoalProgressPct = new TextBlock();
        /// <summary>
        /// This pair divides the goal row the same way. For example, widths of 2* and 8* show 20%
        /// progress.
        /// </summary>
        internal ColumnDefinition ColNexClockGoalProgressBar = new ColumnDefinition();
        /// <summary>
        /// The progress bar fills with AccentBrush and the remaining bar with BorderBrush, both as
        /// resource references.
        /// </summary>
        internal ColumnDefinition ColNexClockGoalRemainingBar = new ColumnDefinition();
        /// <summary>
        /// Each milestone Border is boxed in SurfaceBrush with a fixed label from "10 h" to "1000
        /// h", and all five sit in one row at the end of the goals view.
        /// </summary>
        internal Border BadgeMilestone10h = new Border();
        internal Border BadgeMilestone24h = new Border();
        internal Border BadgeMilestone100h = new Border();
        internal Border BadgeMilestone500h = new Border();
        internal Border BadgeMilestone1000h = new Border();
        /// <summary>
        /// This panel and the recent-sessions panel start empty and follow their own headings in
        /// the overview.
        /// </summary>
        internal StackPanel PanelNexClockVersions = new StackPanel();
        internal StackPanel PanelNexClockRecentSessions = new StackPanel();
        /// <summary>
        /// Collapsed at start.
        /// </summary>
        internal StackPanel PanelNexClockProfile = new StackPanel();
        /// <summary>
        /// Starts as "?" in a 48 × 48 box whose corner radius of 24 makes it round.
        /// </summary>
        internal TextBlock TextProfileAvatarInitial = new TextBlock();
        internal TextBlock TextProfileUserName = new TextBlock();
        internal TextBlock TextProfileProfession = new TextBlock();
        internal TextBlock TextProfileAutodeskUser = new TextBlock();
        internal TextBlock TextProfileEmail = new TextBlock();
        /// <summary>
        /// The three stats sit in a one-row UniformGrid, so each box takes a third of the width.
        /// </summary>
        internal TextBlock TextProfileTotalHours = new TextBlock();
        internal TextBlock TextProfileTotalSessions = new TextBlock();
        internal TextBlock TextProfileProductivityPct = new TextBlock();
        /// <summary>
        /// Starts empty, after the "Histórico de trabalho" heading.
        /// </summary>
        internal StackPanel PanelNexClockWorkSessionsList = new StackPanel();

        // Personal library
        internal ScrollViewer ViewPersonalLibrary = new ScrollViewer();
        /// <summary>
        /// These two panels hold the disconnected and connected cloud states.
        /// </summary>
        internal StackPanel PanelCloudDisconnected = new StackPanel();
        /// <summary>
        /// Collapsed at start, while the disconnected panel is visible.
        /// </summary>
        internal StackPanel PanelCloudConnected = new StackPanel();
        /// <summary>
        /// Fixed at 24 × 24.
        /// </summary>
        internal Image ImgConnectedCloudIcon = new Image();
        internal TextBlock TxtConnectedCloudProvider = new TextBlock();
        internal TextBlock TxtConnectedCloudEmail = new TextBlock();
        /// <summary>
        /// Starts empty, after the "Última sincronização:" label.
        /// </summary>
        internal TextBlock TxtConnectedLastSync = new TextBlock();
        internal TextBlock TxtConnectedItemsCount = new TextBlock();
        /// <summary>
        /// The sync button is wired directly to OnSyncPersonalDriveClicked.
        /// </summary>
        internal Button BtnSyncPersonalDrive = new Button();
        /// <summary>
        /// Collapsed at start, in AccentBrush, between the sync row and the navigation row.
        /// </summary>
        internal TextBlock TxtSyncStatusFeedback = new TextBlock();

        // Tutorials
        internal ScrollViewer ViewTutorials = new ScrollViewer();

        // Footer
        internal Grid FooterBar = new Grid();
        /// <summary>
        /// Horizontal and placed in FooterBar's first column, which is star-sized. The links stack
        /// takes the auto-sized second column.
        /// </summary>
        internal StackPanel FooterNexClockContainer = new StackPanel();
        /// <summary>
        /// The footer widget is a Border, so OnFooterNexClockClicked is reached through MouseDown.
        /// BtnFooterPauseResume has a separate Click handler.
        /// </summary>
        internal Border FooterNexClockWidget = new Border();
        /// <summary>
        /// Starts as "NexClock Ativo" with a TextPrimaryBrush resource reference.
        /// RefreshFooterNexClock later assigns Foreground directly, which replaces that reference
        /// with a fixed brush.
        /// </summary>
        internal TextBlock TextFooterNexClockTitle = new TextBlock();
        /// <summary>
        /// This text and the other four footer time texts start empty.
        /// </summary>
        internal TextBlock TextFooterSessionActive = new TextBlock();
        internal TextBlock TextFooterSessionIdle = new TextBlock();
        internal TextBlock TextFooterTotalDuration = new TextBlock();
        internal TextBlock TextFooterTotalActive = new TextBlock();
        internal TextBlock TextFooterTotalIdle = new TextBlock();
        /// <summary>
        /// Starts as "⏸ Pausar", and no style is set on it here.
        /// </summary>
        internal Button BtnFooterPauseResume = new Button();
        /// <summary>
        /// Starts empty, in TextMutedBrush, as the last item of the footer links stack.
        /// </summary>
        internal TextBlock TxtVersionMain = new TextBlock();
        /// <summary>
        /// The bug-report link is a TextBlock clicked through MouseDown, not a Hyperlink.
        /// </summary>
        internal TextBlock TxtReportBugLink = new TextBlock();

        // Color picker
        internal Popup ColorPickerPopup = new Popup();
        /// <summary>
        /// Fixed at 180 px wide, so palette swatches wrap into rows. Its popup has StaysOpen set to
        /// false, so a click outside it closes the popup.
        /// </summary>
        internal WrapPanel PaletteColorsPanel = new WrapPanel();
        /// <summary>
        /// Applying a hex value goes through a local button wired to OnApplyCustomHexClicked, not
        /// through a key handler on this box.
        /// </summary>
        internal TextBox TxtCustomHex = new TextBox();

        /// <summary>
        /// Attaches handlers to the fields and to a set of controls created here as locals, such as
        /// back buttons, quick-access Borders, hyperlinks and the custom-hex apply button. Those
        /// locals are held by no field; the layout code below places them in the tree beside the
        /// fields. The tab,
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
            var settingsIcon = new Border();
            settingsIcon.MouseDown += OnSettingsIconClicked;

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
            var linkFooterExplore = new Hyperlink();
            linkFooterExplore.Click += OnFooterExploreClicked;

            // Color picker
            var btnApplyCustomHex = new Button();
            btnApplyCustomHex.Click += OnApplyCustomHexClicked;

            // ---------------- Layout ----------------
            // Header: search box (or the ChromaTabs / NexClock title), settings gear, bell, avatar
            TxtSearchPlaceholder.IsHitTestVisible = false;
            TxtSearchPlaceholder.Margin = new Thickness(4, 0, 24, 0);
            TxtGlobalSearch.Background = Brushes.Transparent;
            TxtGlobalSearch.BorderThickness = new Thickness(0);
            TxtGlobalSearch.VerticalContentAlignment = VerticalAlignment.Center;
            TxtGlobalSearch.Margin = new Thickness(0, 0, 22, 0);
            BtnClearSearch.HorizontalAlignment = HorizontalAlignment.Right;
            Box(SearchBoxContainer, Add(new Grid(),
                FieldText(TxtSearchPlaceholder, "🔍 Buscar famílias, texturas...", 12, "TextMutedBrush"),
                TxtGlobalSearch,
                Hide(Clickable(BtnClearSearch, Txt("✕", 11), "Limpar busca"))), "SurfaceBrush", 4);
            Box(HeaderNotificationBadge, FieldText(TxtHeaderNotificationCount, "", 9, "AccentBrush", true), "AccentLightBrush", 1, 7);
            HeaderNotificationBadge.HorizontalAlignment = HorizontalAlignment.Right;
            HeaderNotificationBadge.VerticalAlignment = VerticalAlignment.Top;
            HeaderNotificationBadge.Margin = new Thickness(0, -6, -8, 0);
            HeaderNotificationBadge.Visibility = Visibility.Collapsed;
            HeaderUserAvatar.Width = HeaderUserAvatar.Height = 30;
            var header = Docked(Row(
                    Clickable(settingsIcon, Txt("⚙", 16), "Configurações"),
                    Clickable(notificationIcon, Add(new Grid(), Txt("🔔", 16), HeaderNotificationBadge), "Notificações"),
                    HeaderUserAvatar), Dock.Right,
                Add(new Grid { Margin = new Thickness(0, 0, 8, 0) }, SearchBoxContainer,
                    Hide(FieldText(HeaderChromaTabsTitle, "🎨 ChromaTabs", 15, "TextPrimaryBrush", true)),
                    Hide(FieldText(HeaderNexClockTitle, "⏱ NexClock", 15, "TextPrimaryBrush", true))));
            header.Margin = new Thickness(10, 8, 10, 6);

            // Main tab bar; each tab's Tag is the name OnTabClicked passes to SwitchTab
            Bar(NavBar, Scroll(mainTabsScroll, Row(
                Tab(TabHome, IconHome, TextHome, LineHome, "Início", "Home", "M8,0 L16,7 L14,7 L14,16 L10,16 L10,10 L6,10 L6,16 L2,16 L2,7 L0,7 Z"),
                Tab(TabFamilies, IconFamilies, TextFamilies, LineFamilies, "Famílias", "Families", "M0,0 H7 V7 H0 Z M9,0 H16 V7 H9 Z M0,9 H7 V16 H0 Z M9,9 H16 V16 H9 Z"),
                Tab(TabTextures, IconTextures, TextTextures, LineTextures, "Texturas", "Textures", "M0,0 H8 V8 H0 Z M8,8 H16 V16 H8 Z M10,0 H16 V6 H10 Z M0,10 H6 V16 H0 Z"),
                Tab(TabTools, IconTools, TextTools, LineTools, "Ferramentas", "Tools", "M11,0 A5,5 0 0 0 6.5,7 L0,13.5 L2.5,16 L9,9.5 A5,5 0 0 0 16,5 L13,8 L9,7 L8,3 Z"),
                Tab(TabTutorials, IconTutorials, TextTutorials, LineTutorials, "Tutoriais", "Tutorials", "M0,0 H16 V12 H0 Z M6,3 V9 L11,6 Z")), true));

            // ChromaTabs, NexClock and personal-library bars (shown only in their modes)
            Hide(Bar(ChromaTabsNavBar, Docked(Row(Btn(BtnChromaSave, "💾 Salvar"), Btn(BtnChromaExit, "✕ Sair")), Dock.Right,
                Scroll(chromaTabsScroll, Row(
                    Tab(TabChromaStandard, null, TextChromaStandard, LineChromaStandard, "Automático"),
                    Tab(TabChromaAdvanced, null, TextChromaAdvanced, LineChromaAdvanced, "Por Regras")), true))));
            DotNexClockStatus.Width = DotNexClockStatus.Height = DotLiveStatus.Width = DotLiveStatus.Height = 8;
            DotNexClockStatus.SetResourceReference(Shape.FillProperty, "TextMutedBrush");
            DotLiveStatus.SetResourceReference(Shape.FillProperty, "TextMutedBrush");
            ChkNexClockActive.Content = "Ativar NexClock";
            ChkNexClockActive.VerticalAlignment = VerticalAlignment.Center;
            Hide(Bar(NexClockNavBar, Docked(ChkNexClockActive, Dock.Right,
                Row(Btn(btnNexClockBack, "← Voltar"), DotNexClockStatus, FieldText(TextNexClockStatus, "Desativado", 11.5, "TextSecondaryBrush")))));
            Hide(Bar(PersonalLibraryNavBar, Docked(Btn(btnPersonalLibraryNavHelp, "❓ Ajuda"), Dock.Right,
                Row(Btn(btnPersonalLibraryBack, "← Voltar"), FieldText(TxtPersonalLibraryNavTitle, "Biblioteca Pessoal", 13, "TextPrimaryBrush", true)))));

            // Authentication: title, tabs, banners, then the five panels the Show* methods toggle
            BtnTabLogin.Child = FieldText(TxtTabLogin, "Entrar", 12, "AccentBrush", true);
            BtnTabRegister.Child = FieldText(TxtTabRegister, "Criar Conta", 12, "TextSecondaryBrush", true);
            foreach (var authTab in new[] { BtnTabLogin, BtnTabRegister })
            {
                authTab.Padding = new Thickness(6);
                authTab.CornerRadius = new CornerRadius(6);
                authTab.Background = Brushes.Transparent;
                authTab.Cursor = System.Windows.Input.Cursors.Hand;
                ((TextBlock)authTab.Child).TextAlignment = TextAlignment.Center;
            }
            TxtForgotCode.MaxLength = 8;
            ChkAcceptTerms.Margin = new Thickness(0, 1, 6, 0);
            Add(PanelLoginForm, Field("E-mail", TxtLoginEmail), Field("Senha", TxtLoginPassword),
                LinkText(txtForgotPassword, "Esqueci minha senha"), Btn(BtnSubmitLogin, "Entrar", true));
            Add(PanelRegisterForm, Field("Nome completo", TxtRegisterFullName), Field("E-mail", TxtRegisterEmail),
                Field("Senha (mínimo 6 caracteres)", TxtRegisterPassword), Field("Confirmar senha", TxtRegisterConfirmPassword),
                Docked(ChkAcceptTerms, Dock.Left, Links(new Run("Li e concordo com os "), Link(linkTermsOfUse, "Termos de Uso"),
                    new Run(" e a "), Link(linkPrivacyPolicy, "Política de Privacidade"), new Run("."))),
                Btn(BtnSubmitRegister, "Criar Conta", true));
            Add(PanelConfirmationCard, Txt("📧 Enviamos um link de confirmação para:"),
                FieldText(TxtConfirmationTargetEmail, "", 13, "TextPrimaryBrush", true),
                Txt("Abra o e-mail e clique no link para ativar sua conta. Depois, volte aqui e entre."),
                Btn(btnConfirmationDone, "Já confirmei, entrar", true), Btn(btnConfirmationBackToLogin, "Voltar ao login", true));
            Add(PanelForgotCodeForm, Txt("Código enviado para:"), FieldText(TxtForgotCodeEmail, "", 13, "TextPrimaryBrush", true),
                Field("Código de confirmação", TxtForgotCode), FieldText(TxtForgotTimer, "", 11.5, "AccentBrush"),
                LinkText(BtnResendForgotCode, "Reenviar código"), Btn(BtnVerifyForgotCode, "Verificar código", true),
                Btn(btnCancelRecoveryCode, "Cancelar", true));
            Add(PanelForgotNewPasswordForm, Field("Nova senha", TxtForgotNewPassword), Field("Confirmar nova senha", TxtForgotConfirmPassword),
                Btn(BtnSubmitNewPassword, "Salvar nova senha", true), Btn(btnCancelRecoveryPassword, "Cancelar", true));
            var authStack = Stack(
                FieldText(TxtAuthTitle, "Acesse sua Conta ALDADOR", 18, "TextPrimaryBrush", true), FieldText(TxtAuthSubtitle, "", 12, "TextSecondaryBrush"),
                Box(PanelAuthTabs, Add(new UniformGrid { Rows = 1 }, BtnTabLogin, BtnTabRegister), "SurfaceBrush", 3),
                Hide(Box(AuthErrorBanner, FieldText(TxtAuthError, "", 12, "TextPrimaryBrush"), "AccentLightBrush", 8)),
                Hide(Box(AuthSuccessBanner, FieldText(TxtAuthSuccess, "", 12, "TextPrimaryBrush"), "SurfaceBrush", 8)),
                PanelLoginForm, Hide(PanelRegisterForm), Hide(PanelConfirmationCard), Hide(PanelForgotCodeForm), Hide(PanelForgotNewPasswordForm),
                Busy(AuthProgressBar), FieldText(TxtVersionAuth, "", 10, "TextMutedBrush"));
            authStack.MaxWidth = 380;
            View(ViewAuth, authStack);

            // Home: greeting, banner carousel, quick access, productivity tip
            HomeUserAvatar.Width = HomeUserAvatar.Height = 48;
            BannerSlideViewport.Height = 135;
            BannerSlideViewport.ClipToBounds = true;
            Box(HomeBannerRoot, Stack(Add(BannerSlideViewport,
                    Slide(Slide0, "Novas famílias BIM", "Confira as famílias adicionadas ao catálogo nos últimos 15 dias.", btnExploreNewFamilies, "Explorar novidades →"),
                    Hide(Slide(Slide1, "Texturas e materiais", "Aplique texturas realistas direto nas faces do seu modelo.", btnExploreTextures, "Ver texturas →")),
                    Hide(Slide(Slide2, "ChromaTabs", "Dê cores às abas das vistas do Revit, automaticamente ou por regras.", btnActivateChromaTabs, "Conhecer ChromaTabs →"))),
                Row(Dot(DotSlide0, "0"), Dot(DotSlide1, "1"), Dot(DotSlide2, "2"))), "SurfaceBrush", 12);
            ((Panel)DotSlide0.Parent).HorizontalAlignment = HorizontalAlignment.Center;
            ImgProductivityTip.MaxHeight = 140;
            View(ViewHome,
                Row(HomeUserAvatar, Stack(FieldText(TxtGreeting, "Olá, Projetista!", 18, "TextPrimaryBrush", true),
                    Box(BadgeHomePlan, FieldText(TxtHomePlan, "Free", 10.5, "AccentBrush", true), "AccentLightBrush", 3, 8),
                    FieldText(TxtHomeProfession, "", 11.5, "TextSecondaryBrush"))),
                HomeBannerRoot,
                Txt("Acesso rápido", 13, "TextPrimaryBrush", true),
                Add(new UniformGrid { Columns = 2 },
                    QuickCard(quickAccessFamilies, "🧱 Famílias", "Catálogo de famílias BIM"),
                    QuickCard(quickAccessTextures, "🎨 Texturas", "Materiais para suas faces"),
                    QuickCard(quickAccessTools, "🛠 Ferramentas", "ChromaTabs, NexClock e mais"),
                    QuickCard(quickAccessTutorials, "🎓 Tutoriais", "Aprenda a usar o ALDADOR")),
                Box(ProductivityTipContainer, Stack(Txt("💡 Dica de produtividade", 12, "AccentBrush", true), Hide(Wrap(TipImageContainer, ImgProductivityTip)),
                    FieldText(TxtTipTitle, "", 13, "TextPrimaryBrush", true), FieldText(TxtTipContent, "", 12, "TextSecondaryBrush"),
                    Hide(Btn(BtnTipAction, "")))));

            // Families: filter chips, filter popup, personal categories, card grid
            Box(BadgeActiveFiltersCount, FieldText(TxtActiveFiltersCount, "0", 10, "AccentBrush", true), "AccentLightBrush", 1, 8);
            PopupAdvancedFilters.PlacementTarget = BtnFilterPopup;
            PopupAdvancedFilters.Placement = PlacementMode.Custom;
            PopupAdvancedFilters.Child = Box(new Border { Width = 280 }, Stack(
                Docked(Clickable(btnCloseFilterPopup, Txt("✕", 12), "Fechar"), Dock.Right, Txt("Filtrar por categoria", 13, "TextPrimaryBrush", true)),
                FieldText(TxtFiltersSummaryNotice, "", 11, "TextMutedBrush"),
                new ScrollViewer { MaxHeight = 300, Content = PanelPopupCategoryList },
                Btn(btnClearCategoryFilters, "Limpar filtros")), "CardBrush", 10);
            PersonalCategoriesStack.Orientation = Orientation.Horizontal;
            View(ViewFamilies,
                Scroll(familyChipsScroll, Row(
                    Chip(ChipRecent, TxtChipRecent, "Recentes", "Recentes"), Chip(ChipFavorites, TxtChipFavorites, "Favoritas", "Favoritas"),
                    Chip(ChipPremium, TxtChipPremium, "Premium", "Premium"), Chip(ChipNew, TxtChipNew, "Novas", "Novas"),
                    Hide(Chip(ChipPersonalLibrary, TxtChipPersonalLibrary, "PersonalLibrary", "☁ Biblioteca Pessoal")),
                    Clickable(Box(BtnFilterPopup, Row(FieldText(TxtFilterPopup, "☰ Categorias", 11.5, "TextSecondaryBrush"), Hide(BadgeActiveFiltersCount)), "SurfaceBrush", 5, 12), null, "Filtrar por categoria")), true),
                PopupAdvancedFilters,
                Hide(Wrap(PersonalCategoriesContainer, Scroll(personalCategoriesScroll, PersonalCategoriesStack, true))),
                FamiliesGridContainer,
                Busy(CatalogLoadingProgress));

            // Textures: category chips (rebuilt by code), favourites sub-filter, grid
            TextureCategoriesContainer.Orientation = Orientation.Horizontal;
            View(ViewTextures,
                Scroll(textureCategoriesScroll, Add(TextureCategoriesContainer, Chip(ChipTexAll, new TextBlock(), "Todos", "Todos")), true),
                Hide(Wrap(TextureFavoritesSubFilterContainer, Row(SubChip(SubChipFavAll, TxtSubChipFavAll, "FavAll", "Todos", true),
                    SubChip(SubChipFavFree, TxtSubChipFavFree, "FavFree", "Grátis", false), SubChip(SubChipFavPro, TxtSubChipFavPro, "FavPro", "PRO", false)))),
                Busy(TexturesLoadingProgress),
                Hide(Box(TexturesEmptyState, Txt("Nenhuma textura encontrada para este filtro."), "SurfaceBrush")),
                TexturesGridContainer);

            // Tools: featured card and the three tool cards
            View(ViewTools,
                Txt("Ferramentas", 16, "TextPrimaryBrush", true),
                Box(FeaturedToolCardBorder, Stack(
                    Row(Box(new Border(), FieldText(TxtFeaturedToolBadge, "DESTAQUE", 10, "AccentBrush", true), "AccentLightBrush", 2, 6),
                        FieldText(TxtFeaturedToolSubtitle, "Leitor de Template", 11, "TextSecondaryBrush")),
                    FieldText(TxtFeaturedToolTitle, "Personalização de Abas por Nome", 15, "TextPrimaryBrush", true),
                    FieldText(TxtFeaturedToolDesc, "", 11.5, "TextSecondaryBrush"),
                    Btn(BtnFeaturedToolAction, "Configurar Cores do Template →")), "SurfaceBrush", 12),
                Card("🎨 ChromaTabs", "Colore as abas das vistas do Revit automaticamente ou por regras de nome.", btnOpenChromaTabs, "Abrir ChromaTabs →"),
                Card("⏱ NexClock", "Registra o tempo de uso do Revit por projeto, com sessões, metas e relatórios.", btnOpenNexClock, "Abrir NexClock →"),
                Card("☁ Biblioteca Pessoal", "Sincronize suas famílias do Google Drive ou Dropbox e insira no projeto.", btnOpenPersonalLibrary, "Abrir Biblioteca →"));

            // ChromaTabs settings: automatic panel and rules panel (with the colour picker popup)
            RdoStandardFullFill.GroupName = RdoStandardBottomStrip.GroupName = "ChromaStandardStyle";
            RdoStandardFullFill.Content = "Aba inteira";
            RdoStandardBottomStrip.Content = "Fita inferior";
            ChkStandardActive.Content = "Ativar cores automáticas";
            ChkAdvancedActive.Content = "Ativar cores por regras";
            foreach (var slider in new[] { SliderStandardStripThickness, SliderAdvancedStripThickness })
            {
                slider.Minimum = 1;
                slider.Maximum = 12;
                slider.IsSnapToTickEnabled = true;
                slider.TickFrequency = 1;
            }
            ColorPickerPopup.PlacementTarget = RulesListPanel;
            ColorPickerPopup.Placement = PlacementMode.Center;
            ColorPickerPopup.StaysOpen = false;
            PaletteColorsPanel.Width = 180;
            TxtCustomHex.Width = 90;
            ColorPickerPopup.Child = Box(new Border(), Stack(Txt("Escolha uma cor", 12, "TextPrimaryBrush", true), PaletteColorsPanel,
                Row(Txt("Hex:"), TxtCustomHex, Btn(btnApplyCustomHex, "Aplicar"))), "CardBrush");
            View(ViewChromaTabs,
                Add(ChromaStandardPanel, ChkStandardActive,
                    Txt("Cada vista aberta recebe uma cor própria, gerada a partir do seu nome."),
                    Add(StandardControlsContainer, Row(RdoStandardFullFill, RdoStandardBottomStrip),
                        Hide(Add(PanelStandardStripThickness, Row(Txt("Espessura da fita:"), FieldText(TxtStandardStripThicknessVal, "4 px")), SliderStandardStripThickness)),
                        Btn(BtnShuffleStandardColors, "🔀 Embaralhar cores"),
                        Txt("Vistas abertas", 12, "TextPrimaryBrush", true), StandardCategoriesContainer),
                    Btn(btnStandardTutorial, "🎓 Ver tutorial")),
                Hide(Add(ChromaAdvancedPanel, ChkAdvancedActive,
                    Txt("As abas cujo nome contém o texto de uma regra recebem a cor dessa regra."),
                    Add(AdvancedRulesContainer, RulesListPanel, Btn(BtnAddRule, "+ Adicionar regra"),
                        Row(Txt("Espessura da fita:"), FieldText(TxtAdvancedStripThicknessVal, "4 px")), SliderAdvancedStripThickness, ColorPickerPopup),
                    Btn(btnAdvancedTutorial, "🎓 Ver tutorial"))));

            // NexClock: overview (hero card, live session, versions, recent sessions) and profile
            BtnToggleHeroMode.Content = Row(FieldText(TextToggleHeroModeIcon, "🎯"), FieldText(TextToggleHeroModeLabel, "Metas"));
            BtnHeroNexClockPlayPause.Content = Row(FieldText(IconHeroNexClockPlayPause, "⏸"), FieldText(TextHeroNexClockPlayPause, "Pausar"));
            var milestones = Row();
            foreach (var (badge, label) in new[] { (BadgeMilestone10h, "10 h"), (BadgeMilestone24h, "24 h"), (BadgeMilestone100h, "100 h"), (BadgeMilestone500h, "500 h"), (BadgeMilestone1000h, "1000 h") })
                Add(milestones, Box(badge, Txt(label, 10.5, "TextPrimaryBrush", true), "SurfaceBrush", 4, 6));
            Add(PanelNexClockOverview,
                Box(new Border(), Stack(
                    Row(Txt("👤"), FieldText(TextNexClockAutodeskUser, "", 12, "TextSecondaryBrush")),
                    Txt("Tempo total no Revit"), FieldText(TextNexClockTotalHours, "", 24, "TextPrimaryBrush", true),
                    FieldText(TextNexClockTotalSessions, "", 11, "TextMutedBrush"),
                    Row(Btn(BtnHeroNexClockPlayPause, null), Btn(BtnToggleHeroMode, null)),
                    Add(PanelHeroProductivityView,
                        Meter(ColNexClockActiveBar, ColNexClockIdleBar, new Border { Background = new SolidColorBrush(Color.FromRgb(16, 185, 129)) }, new Border { Background = new SolidColorBrush(Color.FromRgb(245, 158, 11)) }),
                        Row(Txt("Ativo:"), FieldText(TextNexClockActiveDuration)), Row(Txt("Ocioso:"), FieldText(TextNexClockIdleDuration))),
                    Hide(Add(PanelHeroGoalsView, Row(Txt("Próxima meta:"), FieldText(TextNexClockNextGoalLabel, "", 12, "TextPrimaryBrush", true)),
                        Meter(ColNexClockGoalProgressBar, ColNexClockGoalRemainingBar, Fill(new Border(), "AccentBrush"), Fill(new Border(), "BorderBrush")),
                        FieldText(TextNexClockGoalProgressPct, "", 11, "TextSecondaryBrush"), Txt("Conquistas", 12, "TextPrimaryBrush", true), milestones))), "SurfaceBrush", 12),
                Box(new Border(), Stack(
                    Row(DotLiveStatus, FieldText(TextLiveSessionState, "", 11, "TextPrimaryBrush", true)),
                    Row(FieldText(BadgeCurrentDocType, "", 10, "AccentBrush", true), FieldText(TextCurrentDocTitle, "Sem Documento Ativo", 13, "TextPrimaryBrush", true)),
                    Box(BadgeCurrentActivity, FieldText(TextCurrentActivity, "", 11, "TextPrimaryBrush", true), "SurfaceBrush", 3, 6),
                    FieldText(TextCurrentViewName, "", 11.5, "TextSecondaryBrush"), FieldText(TextCurrentDocPath, "", 10, "TextMutedBrush"),
                    Row(Txt("Ativo:"), FieldText(TextCurrentSessionActive), Txt("Ocioso:"), FieldText(TextCurrentSessionIdle))), "CardBrush"),
                Txt("Por versão do Revit", 13, "TextPrimaryBrush", true), PanelNexClockVersions,
                Txt("Sessões recentes", 13, "TextPrimaryBrush", true), PanelNexClockRecentSessions);
            Add(PanelNexClockProfile,
                Row(Box(new Border { Width = 48, Height = 48 }, FieldText(TextProfileAvatarInitial, "?", 20, "AccentBrush", true), "AccentLightBrush", 0, 24),
                    Stack(FieldText(TextProfileUserName, "", 14, "TextPrimaryBrush", true), FieldText(TextProfileProfession, "", 11.5, "TextSecondaryBrush"),
                        FieldText(TextProfileEmail, "", 11.5, "TextSecondaryBrush"), Row(Txt("Autodesk:"), FieldText(TextProfileAutodeskUser, "", 11.5, "TextSecondaryBrush")))),
                Add(new UniformGrid { Rows = 1 },
                    Box(new Border { Margin = new Thickness(0, 0, 6, 0) }, Stack(Txt("Horas totais", 10.5), FieldText(TextProfileTotalHours, "", 14, "TextPrimaryBrush", true)), "SurfaceBrush", 8),
                    Box(new Border { Margin = new Thickness(0, 0, 6, 0) }, Stack(Txt("Sessões", 10.5), FieldText(TextProfileTotalSessions, "", 14, "TextPrimaryBrush", true)), "SurfaceBrush", 8),
                    Box(new Border(), Stack(Txt("Produtividade", 10.5), FieldText(TextProfileProductivityPct, "", 14, "TextPrimaryBrush", true)), "SurfaceBrush", 8)),
                Txt("Histórico de trabalho", 13, "TextPrimaryBrush", true), PanelNexClockWorkSessionsList);
            TextProfileAvatarInitial.HorizontalAlignment = HorizontalAlignment.Center;
            View(ViewNexClock,
                Row(Clickable(Box(BtnNexClockTabOverview, FieldText(TextNexClockTabOverview, "Visão Geral"), "CardBrush", 6, 6), null, null),
                    Clickable(Box(BtnNexClockTabProfile, FieldText(TextNexClockTabProfile, "Meu Perfil"), "SurfaceBrush", 6, 6), null, null)),
                PanelNexClockOverview, Hide(PanelNexClockProfile));

            // Personal library: disconnected and connected states
            ImgConnectedCloudIcon.Width = ImgConnectedCloudIcon.Height = 24;
            View(ViewPersonalLibrary,
                Add(PanelCloudDisconnected, Txt("Conecte sua nuvem", 15, "TextPrimaryBrush", true),
                    Txt("Conecte o Google Drive ou o Dropbox para sincronizar as famílias (.rfa) da pasta \".ALDADOR FAMILIAS\" e usá-las no Revit."),
                    Btn(btnConnectGoogleDrive, "Conectar Google Drive"), Btn(btnConnectDropbox, "Conectar Dropbox"),
                    Links(new Run("Dúvidas? "), Link(linkPersonalLibraryHelp, "Veja como funciona"))),
                Hide(Add(PanelCloudConnected,
                    Row(ImgConnectedCloudIcon, Stack(FieldText(TxtConnectedCloudProvider, "", 14, "TextPrimaryBrush", true), FieldText(TxtConnectedCloudEmail, "", 11.5, "TextSecondaryBrush"))),
                    Row(Txt("Última sincronização:"), FieldText(TxtConnectedLastSync, "", 12)), FieldText(TxtConnectedItemsCount, "", 12, "TextSecondaryBrush"),
                    Row(Btn(BtnSyncPersonalDrive, "🔄 Sincronizar"), Btn(btnOpenCloudFolder, "Abrir pasta na nuvem")),
                    Hide(FieldText(TxtSyncStatusFeedback, "", 11, "AccentBrush")),
                    Row(Btn(btnGoToPersonalLibraryFamilies, "Ver minhas famílias →"), Btn(btnDisconnectCloud, "Desconectar")))),
                Btn(btnPersonalLibraryHelp, "❓ Como funciona a Biblioteca Pessoal"));

            // Tutorials
            View(ViewTutorials,
                Txt("Tutoriais", 16, "TextPrimaryBrush", true), Txt("Aprenda a usar as ferramentas do ALDADOR."),
                Scroll(tutorialsScroll, Row(Box(new Border { Width = 250 }, Stack(
                    Txt("▶ Biblioteca Pessoal com Google Drive e Dropbox", 13, "TextPrimaryBrush", true),
                    Txt("Aprenda a sincronizar Google Drive ou Dropbox no Revit.", 11.5),
                    Btn(btnWatchPersonalLibraryTutorial, "Assistir tutorial")))), true));

            // Footer: NexClock widget and pause button on the left, links and version on the right
            FooterBar.ColumnDefinitions.Add(new ColumnDefinition());
            FooterBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            FooterBar.Margin = new Thickness(0);
            FooterBar.SetResourceReference(Panel.BackgroundProperty, "SurfaceBrush");
            FooterNexClockContainer.Orientation = Orientation.Horizontal;
            FooterNexClockContainer.Margin = new Thickness(8, 4, 8, 4);
            Add(FooterNexClockContainer,
                Clickable(Box(FooterNexClockWidget, Stack(FieldText(TextFooterNexClockTitle, "NexClock Ativo", 11, "TextPrimaryBrush", true),
                    Row(Txt("Sessão:", 10.5), FieldText(TextFooterSessionActive, "", 10.5), Txt("ativo ·", 10.5), FieldText(TextFooterSessionIdle, "", 10.5), Txt("ocioso", 10.5)),
                    Row(Txt("Total:", 10.5), FieldText(TextFooterTotalDuration, "", 10.5), Txt("(", 10.5), FieldText(TextFooterTotalActive, "", 10.5), Txt("ativo /", 10.5),
                        FieldText(TextFooterTotalIdle, "", 10.5), Txt("ocioso)", 10.5))), "CardBrush", 4, 6), null, "Abrir NexClock"),
                Btn(BtnFooterPauseResume, "⏸ Pausar"));
            BtnFooterPauseResume.VerticalAlignment = VerticalAlignment.Center;
            var footerLinks = Stack(Links(Link(linkFooterExplore, "Explorar famílias")), LinkText(TxtReportBugLink, "🐞 Reportar bug"),
                FieldText(TxtVersionMain, "", 10, "TextMutedBrush"));
            footerLinks.Margin = new Thickness(8, 4, 8, 0);
            Grid.SetColumn(footerLinks, 1);
            Add(FooterBar, FooterNexClockContainer, footerLinks);

            // Page: header and bars on top, footer at the bottom, the stacked views fill the rest
            var root = new DockPanel();
            root.SetResourceReference(Panel.BackgroundProperty, "BackgroundPrimaryBrush");
            foreach (var top in new FrameworkElement[] { header, NavBar, ChromaTabsNavBar, NexClockNavBar, PersonalLibraryNavBar })
            {
                DockPanel.SetDock(top, Dock.Top);
                root.Children.Add(top);
            }
            DockPanel.SetDock(FooterBar, Dock.Bottom);
            root.Children.Add(FooterBar);
            root.Children.Add(Add(new Grid(), ViewAuth, ViewHome, ViewFamilies, ViewTextures, ViewTools, ViewChromaTabs,
                ViewNexClock, ViewPersonalLibrary, ViewTutorials));
            Content = root;

            // ---------------- Layout helpers ----------------
            // Adds children; in a StackPanel a child without its own margin gets a 6 px gap.
            TPanel Add<TPanel>(TPanel panel, params UIElement[] children) where TPanel : Panel
            {
                foreach (var child in children)
                {
                    if (panel is StackPanel sp && child is FrameworkElement fe && child is not Popup && fe.Margin == default)
                        fe.Margin = sp.Orientation == Orientation.Horizontal ? new Thickness(0, 0, 6, 0) : new Thickness(0, 0, 0, 6);
                    panel.Children.Add(child);
                }
                return panel;
            }
            StackPanel Stack(params UIElement[] children) => Add(new StackPanel(), children);
            StackPanel Row(params UIElement[] children) => Add(new StackPanel { Orientation = Orientation.Horizontal }, children);
            T Hide<T>(T element) where T : UIElement
            {
                element.Visibility = Visibility.Collapsed;
                return element;
            }
            // Gives a field TextBlock its starting text and look; Txt does the same for a new label.
            TextBlock FieldText(TextBlock tb, string text = "", double size = 12, string brush = "TextPrimaryBrush", bool bold = false)
            {
                tb.Text = text;
                tb.FontSize = size;
                tb.TextWrapping = TextWrapping.Wrap;
                tb.VerticalAlignment = VerticalAlignment.Center;
                if (bold) tb.FontWeight = FontWeights.Bold;
                tb.SetResourceReference(TextBlock.ForegroundProperty, brush);
                return tb;
            }
            TextBlock Txt(string text, double size = 12, string brush = "TextSecondaryBrush", bool bold = false) => FieldText(new TextBlock(), text, size, brush, bold);
            TextBlock LinkText(TextBlock tb, string text)
            {
                FieldText(tb, text, 11.5, "AccentBrush");
                tb.TextDecorations = TextDecorations.Underline;
                tb.Cursor = System.Windows.Input.Cursors.Hand;
                return tb;
            }
            TextBlock Links(params Inline[] inlines)
            {
                var tb = Txt("", 11.5);
                tb.Inlines.AddRange(inlines);
                return tb;
            }
            Hyperlink Link(Hyperlink link, string text)
            {
                link.Inlines.Add(text);
                link.SetResourceReference(TextElement.ForegroundProperty, "AccentBrush");
                return link;
            }
            Border Wrap(Border b, UIElement child)
            {
                b.Child = child;
                return b;
            }
            Border Fill(Border b, string brush)
            {
                b.SetResourceReference(Border.BackgroundProperty, brush);
                return b;
            }
            Border Box(Border b, UIElement? child, string background = "CardBrush", double padding = 10, double radius = 8)
            {
                b.Child = child;
                b.Padding = new Thickness(padding);
                b.CornerRadius = new CornerRadius(radius);
                b.BorderThickness = new Thickness(1);
                b.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
                return Fill(b, background);
            }
            // A Border reached through MouseDown: hit-testable background, hand cursor, tooltip.
            Border Clickable(Border b, UIElement? child, string? tip)
            {
                if (child != null)
                {
                    b.Child = child;
                    b.Padding = new Thickness(4);
                    b.Background = Brushes.Transparent;
                }
                b.Cursor = System.Windows.Input.Cursors.Hand;
                b.VerticalAlignment = VerticalAlignment.Center;
                if (tip != null) b.ToolTip = tip;
                return b;
            }
            Button Btn(Button b, string? text, bool stretch = false)
            {
                if (text != null) b.Content = text;
                b.Padding = new Thickness(10, 4, 10, 4);
                b.HorizontalAlignment = stretch ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
                b.Cursor = System.Windows.Input.Cursors.Hand;
                return b;
            }
            StackPanel Field(string label, Control box)
            {
                box.Padding = new Thickness(6, 4, 6, 4);
                box.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
                box.SetResourceReference(Control.BorderBrushProperty, "BorderBrush");
                var caption = Txt(label, 11);
                caption.Margin = new Thickness(0, 0, 0, 2);
                return Stack(caption, box);
            }
            ScrollViewer Scroll(ScrollViewer sv, UIElement content, bool horizontal = false)
            {
                sv.Content = content;
                sv.HorizontalScrollBarVisibility = horizontal ? ScrollBarVisibility.Hidden : ScrollBarVisibility.Disabled;
                sv.VerticalScrollBarVisibility = horizontal ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
                return sv;
            }
            ScrollViewer View(ScrollViewer sv, params UIElement[] children) =>
                Hide(Scroll(sv, Add(new StackPanel { Margin = new Thickness(12) }, children)));
            DockPanel Docked(UIElement side, Dock dock, UIElement fill)
            {
                DockPanel.SetDock(side, dock);
                return Add(new DockPanel(), side, fill);
            }
            Border Bar(Border b, UIElement child)
            {
                b.Child = child;
                b.Padding = new Thickness(6, 2, 6, 2);
                b.BorderThickness = new Thickness(0, 0, 0, 1);
                b.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
                return b;
            }
            // A tab: optional icon (a Rectangle masked by the path, filled by the tab-visual code), label and underline.
            Border Tab(Border tab, Rectangle? icon, TextBlock text, Border line, string label, string? tag = null, string? iconPath = null)
            {
                var content = new StackPanel();
                if (icon != null)
                {
                    icon.Width = icon.Height = 16;
                    icon.Margin = new Thickness(0, 0, 0, 3);
                    icon.OpacityMask = new DrawingBrush(new GeometryDrawing(Brushes.Black, null, Geometry.Parse(iconPath!))) { Stretch = Stretch.Uniform };
                    icon.SetResourceReference(Shape.FillProperty, "TextSecondaryBrush");
                    content.Children.Add(icon);
                }
                FieldText(text, label, 11.5, "TextSecondaryBrush").HorizontalAlignment = HorizontalAlignment.Center;
                text.Margin = new Thickness(0, 0, 0, 4);
                line.Height = 2;
                line.Background = Brushes.Transparent;
                content.Children.Add(text);
                content.Children.Add(line);
                tab.Tag = tag;
                tab.Child = content;
                tab.Padding = new Thickness(10, 6, 10, 0);
                tab.Background = Brushes.Transparent;
                tab.Cursor = System.Windows.Input.Cursors.Hand;
                return tab;
            }
            // A filter chip; its Tag is the value the chip's click handler reads.
            Border Chip(Border chip, TextBlock text, string tag, string label)
            {
                chip.Tag = tag;
                return Clickable(Box(chip, FieldText(text, label, 11.5, "TextSecondaryBrush"), "SurfaceBrush", 5, 12), null, null);
            }
            // The FilterChip*Style that OnTextureFavSubFilterClicked switches decides the look of
            // these chips, so no local brush, padding or corner is set on them.
            Border SubChip(Border chip, TextBlock text, string tag, string label, bool active)
            {
                chip.Tag = tag;
                chip.SetResourceReference(FrameworkElement.StyleProperty, active ? "FilterChipActiveStyle" : "FilterChipInactiveStyle");
                chip.Child = FieldText(text, label, 11.5, active ? "AccentBrush" : "TextSecondaryBrush", active);
                return Clickable(chip, null, null);
            }
            Border Dot(Border dot, string index)
            {
                dot.Tag = index;
                dot.Width = dot.Height = 5;
                dot.CornerRadius = new CornerRadius(3);
                dot.Margin = new Thickness(3, 6, 3, 0);
                dot.Cursor = System.Windows.Input.Cursors.Hand;
                return Fill(dot, "TextMutedBrush");
            }
            Grid Slide(Grid slide, string title, string text, Button action, string actionText)
            {
                slide.Children.Add(Stack(Txt(title, 15, "TextPrimaryBrush", true), Txt(text, 11.5), Btn(action, actionText)));
                return slide;
            }
            Border QuickCard(Border b, string title, string text)
            {
                b.Margin = new Thickness(0, 0, 6, 6);
                return Clickable(Box(b, Stack(Txt(title, 13, "TextPrimaryBrush", true), Txt(text, 10.5)), "SurfaceBrush"), null, null);
            }
            Border Card(string title, string text, Button action, string actionText) =>
                Box(new Border(), Stack(Txt(title, 13, "TextPrimaryBrush", true), Txt(text, 11.5), Btn(action, actionText)));
            // Two star columns whose widths the code sets, each holding a coloured bar.
            Grid Meter(ColumnDefinition first, ColumnDefinition second, Border firstBar, Border secondBar)
            {
                var grid = new Grid { Height = 8 };
                grid.ColumnDefinitions.Add(first);
                grid.ColumnDefinitions.Add(second);
                Grid.SetColumn(secondBar, 1);
                return Add(grid, firstBar, secondBar);
            }
            ProgressBar Busy(ProgressBar bar)
            {
                bar.IsIndeterminate = true;
                bar.Height = 3;
                return Hide(bar);
            }
        }
    }
}
