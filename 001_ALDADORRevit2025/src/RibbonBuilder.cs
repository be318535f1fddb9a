/*
 * Builds the add-in's ribbon in Revit. It makes sure the ALDADOR tab exists, then, for each of
 * seven panels, fetches or creates that panel on the tab. Each panel gets one large push button
 * with a tooltip, a long description and 32- and 16-pixel icons loaded from embedded resources.
 * Each button names a command class in this same assembly, which Revit finds through the assembly
 * location and the class's full type name.
 */
using Autodesk.Revit.UI;

namespace ALDADOR.Revit2025
{
    /// <summary>
    /// Constructs and mounts the ALDADOR ribbon tab.
    /// </summary>
    public static class RibbonBuilder
    {
        /// <summary>
        /// Used as the tab title and as the name of the first panel. Every panel lookup and
        /// creation is scoped to this tab.
        /// </summary>
        public const string TabName = "ALDADOR";

        public static void CreateRibbon(UIControlledApplication application)
        {
            // Any exception is ignored here, such as the one Revit raises when a tab with this
            // name already exists, so the panel setup below still runs.
            try
            {
                application.CreateRibbonTab(TabName);
            }
            catch { }

            // Revit loads each button's command from this file path, so every command class named
            // below has to be a public type in this assembly.
            string assemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;

            // Panel 1: ALDADOR
            var panelMenu = GetOrCreatePanel(application, TabName);
            // The first argument is the button's internal name, and the second is the text shown
            // under its icon.
            var btnShow = new PushButtonData(
                "btnAldadorPanel",
                "Painel",
                assemblyPath,
                typeof(ShowPanelCommand).FullName)
            {
                ToolTip = "Abre ou fecha o painel lateral do ALDADOR.",
                LongDescription = "Acesse a biblioteca completa de famílias Revit de alta qualidade, texturas, ferramentas e personalização."
            };
            // The 32-pixel icon is the large ribbon image and the 16-pixel one is the small image.
            btnShow.LargeImage = ResourceUtils.LoadEmbeddedImage("gamebar_panel_32.png");
            btnShow.Image = ResourceUtils.LoadEmbeddedImage("gamebar_panel_16.png");
            panelMenu.AddItem(btnShow);

            // Panel 2: CONTEÚDO
            var panelContent = GetOrCreatePanel(application, "CONTEÚDO");
            // Runs the same ShowPanelCommand as the Painel button, so both buttons toggle the same
            // dockable pane.
            var btnLibrary = new PushButtonData(
                "btnAldadorLibrary",
                "Biblioteca",
                assemblyPath,
                typeof(ShowPanelCommand).FullName)
            {
                ToolTip = "Biblioteca de Famílias BIM.",
                LongDescription = "Navegue pelo catálogo de componentes de alta qualidade prontos para uso."
            };
            btnLibrary.LargeImage = ResourceUtils.LoadEmbeddedImage("gamebar_library_32.png");
            btnLibrary.Image = ResourceUtils.LoadEmbeddedImage("gamebar_library_16.png");
            panelContent.AddItem(btnLibrary);
            
            // Panel 3: MATERIAIS
            var panelMats = GetOrCreatePanel(application, "MATERIAIS");
            // The textures, tools and tutorials buttons all run PlaceHolderCommand rather than a
            // command of their own.
            var btnTex = new PushButtonData(
                "btnAldadorTextures",
                "Texturas",
                assemblyPath,
                typeof(PlaceHolderCommand).FullName)
            {
                ToolTip = "Biblioteca de Texturas e Materiais.",
                LongDescription = "Texturas PBR de alta fidelidade para renderizações profissionais."
            };
            btnTex.LargeImage = ResourceUtils.LoadEmbeddedImage("gamebar_textures_32.png");
            btnTex.Image = ResourceUtils.LoadEmbeddedImage("gamebar_textures_16.png");
            panelMats.AddItem(btnTex);

            // Panel 4: AUTOMAÇÃO
            var panelAuto = GetOrCreatePanel(application, "AUTOMAÇÃO");
            var btnTools = new PushButtonData(
                "btnAldadorTools",
                "Ferramentas",
                assemblyPath,
                typeof(PlaceHolderCommand).FullName)
            {
                ToolTip = "Ferramentas de Automação para Projetistas.",
                LongDescription = "Automatize rotinas de projeto e personalize as abas do Revit."
            };
            btnTools.LargeImage = ResourceUtils.LoadEmbeddedImage("gamebar_tools_32.png");
            btnTools.Image = ResourceUtils.LoadEmbeddedImage("gamebar_tools_16.png");
            panelAuto.AddItem(btnTools);

            // Panel 5: APRENDIZADO
            var panelDoc = GetOrCreatePanel(application, "APRENDIZADO");
            var btnTut = new PushButtonData(
                "btnAldadorTutorials",
                "Tutoriais",
                assemblyPath,
                typeof(PlaceHolderCommand).FullName)
            {
                ToolTip = "Tutoriais e Guias Práticos.",
                LongDescription = "Aprenda as melhores práticas de modelagem e uso do ALDADOR."
            };
            btnTut.LargeImage = ResourceUtils.LoadEmbeddedImage("gamebar_tutorials_32.png");
            btnTut.Image = ResourceUtils.LoadEmbeddedImage("gamebar_tutorials_16.png");
            panelDoc.AddItem(btnTut);

            // Panel 6: PREFERÊNCIAS
            var panelSettings = GetOrCreatePanel(application, "PREFERÊNCIAS");
            // Opens the theme settings window through SettingsCommand.
            var btnSettings = new PushButtonData(
                "btnAldadorSettings",
                "Configurações",
                assemblyPath,
                typeof(SettingsCommand).FullName)
            {
                ToolTip = "Configurações e Personalização de Temas.",
                LongDescription = "Alterne as cores do painel (Verde, Dourado, Roxo, Azul, Laranja) e gerencie sua conta."
            };
            btnSettings.LargeImage = ResourceUtils.LoadEmbeddedImage("gamebar_settings_32.png");
            btnSettings.Image = ResourceUtils.LoadEmbeddedImage("gamebar_settings_16.png");
            panelSettings.AddItem(btnSettings);

            // Panel 7: CONTA
            var panelProfile = GetOrCreatePanel(application, "CONTA");
            var btnProfile = new PushButtonData(
                "btnAldadorProfile",
                "Perfil",
                assemblyPath,
                typeof(ProfileCommand).FullName)
            {
                ToolTip = "Perfil e Conta do Usuário.",
                LongDescription = "Gerencie sua conta ALDADOR, plano de assinatura e preferências de acesso."
            };
            btnProfile.LargeImage = ResourceUtils.LoadEmbeddedImage("gamebar_profile_32.png");
            btnProfile.Image = ResourceUtils.LoadEmbeddedImage("gamebar_profile_16.png");
            panelProfile.AddItem(btnProfile);
        }

        /// <summary>
        /// Returns the first panel on the ALDADOR tab whose name matches, ignoring case, and
        /// creates the panel only when none matches. This reuses an existing panel instead of
        /// requesting a second one with the same name.
        /// </summary>
        private static RibbonPanel GetOrCreatePanel(UIControlledApplication application, string panelName)
        {
            foreach (var p in application.GetRibbonPanels(TabName))
            {
                if (p.Name.Equals(panelName, System.StringComparison.OrdinalIgnoreCase))
                    return p;
            }
            return application.CreateRibbonPanel(TabName, panelName);
        }
    }
}
