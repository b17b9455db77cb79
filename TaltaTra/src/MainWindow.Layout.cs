/*
 * Builds the main window's whole visual tree in code rather than markup. InitializeComponent
 * creates a two-column root grid and then calls builders for the sidebar, the esports page, the
 * main page area and the overlays. Each builder stores the controls it makes in window fields and
 * wires their events to handlers defined elsewhere in MainWindow. A set of static helpers creates
 * a control, appends it to a parent panel, optionally attaches handlers and returns it. Because
 * children are always appended, call order fixes both the order in stack panels and the drawing
 * order where children share a grid cell.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using TaltaTra.Icons;
using Border = System.Windows.Controls.Border;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Ellipse = System.Windows.Shapes.Ellipse;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using Line = System.Windows.Shapes.Line;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using ProgressBar = System.Windows.Controls.ProgressBar;
using RadioButton = System.Windows.Controls.RadioButton;
using ShapePath = System.Windows.Shapes.Path;
using Slider = System.Windows.Controls.Slider;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using UniformGrid = System.Windows.Controls.Primitives.UniformGrid;

namespace TaltaTra
{
    public partial class MainWindow
    {
        /// <summary>
        /// Column 0 sizes to the sidebar's content and column 1 takes the remaining width. The
        /// builder order matters: overlays appended last to ShellRootGrid draw above the sidebar
        /// and pages that share their cells.
        /// </summary>
        private void InitializeComponent()
        {
            MouseLeftButtonDown += Window_MouseLeftButtonDown;

            ShellRootGrid = new Grid();
            ShellRootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ShellRootGrid.ColumnDefinitions.Add(new ColumnDefinition());
            Content = ShellRootGrid;

            BuildSidebar();
            BuildPlayerEsportsContent();
            BuildMainArea();
            BuildOverlays();
        }

        private void BuildSidebar()
        {
            StackPanel sidebar = new();
            ShellSidebar = AddTo(ShellRootGrid, new Border { Child = sidebar });

            // A Hyperlink is an inline element, so it needs a TextBlock to host it before it can
            // be added to the sidebar stack.
            Hyperlink officialWebsiteLink = new(new Run("官网"));
            officialWebsiteLink.Click += OfficialWebsiteLink_Click;
            sidebar.Children.Add(new TextBlock(officialWebsiteLink));

            // The home button gets a TextBlock as content, kept in HomeNavLabel so its label can
            // be changed later; the other page buttons carry the page titles their handlers write,
            // and the version buttons get their text from the component update check.
            HomeNavLabel = new TextBlock();
            HomeNavButton = AddButton(sidebar, HomeButton_Click, HomeNavLabel);
            SystemNavButton = AddButton(sidebar, SystemCompanionButton_Click, "系统伴侣");
            // The four version buttons all share ComponentUpdateNavButton_Click, so that handler
            // can tell them apart only through its sender argument.
            SystemNavVersionButton = AddButton(sidebar, ComponentUpdateNavButton_Click);
            DesktopNavButton = AddButton(sidebar, DesktopCompanionButton_Click, "桌面伴侣");
            DesktopNavVersionButton = AddButton(sidebar, ComponentUpdateNavButton_Click);
            RecordingNavButton = AddButton(sidebar, RecordingCompanionButton_Click, "录像伴侣");
            RecordingNavVersionButton = AddButton(sidebar, ComponentUpdateNavButton_Click);
            GameNavButton = AddButton(sidebar, GameCompanionButton_Click, "游戏伴侣");
            GameNavVersionButton = AddButton(sidebar, ComponentUpdateNavButton_Click);
            PlayerServiceNavButton = AddButton(sidebar, PlayerServiceButton_Click, "玩家服务");
            PlayerEsportsNavButton = AddButton(sidebar, PlayerEsportsButton_Click, "玩家电竞");

            // The two icon viewboxes and the avatar text all sit in the single cell of avatarGrid,
            // so they overlap, with later children drawn above earlier ones.
            Grid avatarGrid = new();
            SidebarAccountWechatIcon = AddTo(avatarGrid, new Viewbox());
            SidebarAccountAvatarIcon = AddTo(avatarGrid, new Viewbox());
            SidebarAccountAvatarText = AddText(avatarGrid);
            SidebarAccountAvatarBorder = new Border { Child = avatarGrid };

            // Account name, membership badge and hint text stack vertically beside the avatar; the
            // badge shows an icon path and a label side by side.
            StackPanel accountDetails = new();
            SidebarAccountNameText = AddText(accountDetails);
            StackPanel badgeContent = new() { Orientation = Orientation.Horizontal };
            SidebarMembershipBadgeIcon = AddTo(badgeContent, new ShapePath());
            SidebarMembershipBadgeText = AddText(badgeContent);
            SidebarMembershipBadge = AddTo(accountDetails, new Border { Child = badgeContent });
            SidebarAccountHintText = AddText(accountDetails);

            StackPanel accountContent = new() { Orientation = Orientation.Horizontal };
            accountContent.Children.Add(SidebarAccountAvatarBorder);
            accountContent.Children.Add(accountDetails);
            // The avatar and details row becomes the content of one button, so a press anywhere on
            // it runs SidebarAccountEntryButton_Click.
            SidebarAccountEntryButton = AddButton(sidebar, SidebarAccountEntryButton_Click, accountContent);

            CollapseSidebarAccountButton = AddButton(sidebar, CollapseSidebarAccountButton_Click, "收起");
            ExpandSidebarAccountButton = AddButton(sidebar, ExpandSidebarAccountButton_Click, "展开");
        }

        /// <summary>
        /// The esports page goes into column 1, the same cell BuildMainArea uses next, so the two
        /// overlap and ShellMainArea, added afterwards, draws above it whenever both are visible.
        /// </summary>
        private void BuildPlayerEsportsContent()
        {
            PlayerEsportsPanel = new PlayerEsportsPage();
            PlayerEsportsContent = AddTo(ShellRootGrid, new Border { Child = PlayerEsportsPanel });
            Grid.SetColumn(PlayerEsportsContent, 1);
        }

        /// <summary>
        /// Column 1 holds a two-row grid: row 0 sizes to the header of title, subtitle, minimize
        /// and close, and row 1 takes the rest for the pages.
        /// </summary>
        private void BuildMainArea()
        {
            ShellMainArea = AddTo(ShellRootGrid, new Grid());
            ShellMainArea.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            ShellMainArea.RowDefinitions.Add(new RowDefinition());
            Grid.SetColumn(ShellMainArea, 1);

            StackPanel header = AddStack(ShellMainArea, Orientation.Horizontal);
            PageTitleText = AddText(header);
            PageSubtitleText = AddText(header);
            AddButton(header, MinimizeButton_Click, "最小化");
            AddButton(header, CloseButton_Click, "关闭");

            // Every page builder adds to this one grid without row or column settings, so all
            // pages share one cell and visibility decides which shows; builder order also sets
            // their drawing order.
            Grid pageHost = AddTo(ShellMainArea, new Grid());
            Grid.SetRow(pageHost, 1);

            BuildHomeContent(pageHost);
            BuildSystemCompanionContent(pageHost);
            BuildPlayerServiceContent(pageHost);
            BuildRecordingCompanionContent(pageHost);
            BuildGameCompanionContent(pageHost);
            BuildEmbeddedModuleFrame(pageHost);
        }

        /// <summary>
        /// Home page: a frame of three secondary action buttons, then nine feature rows, each a
        /// status text plus an enable button, then a tray settings button and a notification
        /// toggle.
        /// </summary>
        private void BuildHomeContent(Panel pageHost)
        {
            HomeContent = AddTo(pageHost, new Grid());
            StackPanel home = AddStack(HomeContent);

            HomeSecondaryContentFrame = AddBorder(home, out StackPanel secondary);
            AddButton(secondary, HomeRedeemInvitationButton_Click, "填写邀请码");
            AddButton(secondary, HomeAnnouncementDetailsButton_Click, "抖音福利公告");
            AddButton(secondary, HomeRechargeVipButton_Click, "开通 VIP");

            // Each call returns the row's button and hands back its status text through the out
            // argument, pairing the two fields of one feature.
            HomeAutoGameModeEnableButton = AddHomeFeature(home, out HomeAutoGameModeStatusText, HomeAutoGameModeEnableButton_Click);
            HomeAutoBeautyEnableButton = AddHomeFeature(home, out HomeAutoBeautyStatusText, HomeAutoBeautyEnableButton_Click);
            HomeAutomaticCleanupEnableButton = AddHomeFeature(home, out HomeAutomaticCleanupStatusText, HomeAutomaticCleanupEnableButton_Click);
            HomeAutoRecordEnableButton = AddHomeFeature(home, out HomeAutoRecordStatusText, HomeAutoRecordEnableButton_Click);
            HomeRecordingCleanupEnableButton = AddHomeFeature(home, out HomeRecordingCleanupStatusText, HomeRecordingCleanupEnableButton_Click);
            HomeAutoEqEnableButton = AddHomeFeature(home, out HomeAutoEqStatusText, HomeAutoEqEnableButton_Click);
            HomeAutoFilterEnableButton = AddHomeFeature(home, out HomeAutoFilterStatusText, HomeAutoFilterEnableButton_Click);
            HomeGameOptimizationEnableButton = AddHomeFeature(home, out HomeGameOptimizationStatusText, HomeGameOptimizationEnableButton_Click);
            HomeSystemLoadOptimizationEnableButton = AddHomeFeature(home, out HomeSystemLoadOptimizationStatusText, HomeSystemLoadOptimizationEnableButton_Click);

            AddButton(home, TraySettingsButton_Click, "托盘设置");
            // No change handler is passed, so no Checked or Unchecked handler is attached to this
            // toggle here.
            HomeStatusNotificationToggle = AddToggle(home, content: "状态通知");
        }

        /// <summary>
        /// The host container sits inside the pending border, the system page that the page
        /// handlers show and collapse; the unavailable message and its download button sit beside
        /// the host container in one cell, so clearing the host leaves them in place.
        /// </summary>
        private void BuildSystemCompanionContent(Panel pageHost)
        {
            Grid systemPage = new Grid();
            SystemCompanionPendingContent = AddTo(pageHost, new Border { Child = systemPage });
            SystemCompanionHostContainer = AddTo(systemPage, new Grid());
            SystemCompanionUnavailablePanel = AddStack(systemPage);
            SystemCompanionUnavailableTitleText = AddText(SystemCompanionUnavailablePanel);
            SystemCompanionUnavailableStatusText = AddText(SystemCompanionUnavailablePanel);
            SystemCompanionUnavailableActionButton = AddButton(SystemCompanionUnavailablePanel, SystemCompanionDownloadButton_Click);
        }

        /// <summary>
        /// The image and the update status panel share one cell, so the status panel draws over the
        /// image. The retry button reuses PlayerServiceButton_Click, the same handler as the
        /// sidebar's player service button.
        /// </summary>
        private void BuildPlayerServiceContent(Panel pageHost)
        {
            PlayerServiceContent = AddTo(pageHost, new Grid());
            PlayerServiceImage = AddTo(PlayerServiceContent, new Image());
            PlayerServiceUpdateStatusPanel = AddBorder(PlayerServiceContent, out StackPanel updateStatus);
            PlayerServiceStatusText = AddText(updateStatus);
            PlayerServiceRetryButton = AddButton(updateStatus, PlayerServiceButton_Click, "重新检查");
        }

        /// <summary>
        /// Recording page: summary texts, setting cards, mode cards, save mode cards, toggles, the
        /// start button and hotkey boxes in one vertical stack, then a second compact stack and two
        /// overlays.
        /// </summary>
        private void BuildRecordingCompanionContent(Panel pageHost)
        {
            RecordingCompanionContent = AddTo(pageHost, new Grid());
            StackPanel recording = AddStack(RecordingCompanionContent);

            RecordingTodayTimeText = AddText(recording);
            RecordingTodaySizeText = AddText(recording);
            RecordingDurationStatusText = AddText(recording);
            RecordingDurationHoursText = AddText(recording);
            RecordingDurationMinutesText = AddText(recording);
            RecordingDiskSummaryText = AddText(recording);

            // Setting cards get both a preview and a normal press handler through
            // AddRecordingSettingCard; each toggle inside reports both Checked and Unchecked to
            // the shared RecordingDisplayToggle_Changed.
            AddRecordingSettingCard(recording, out StackPanel autoRecordCard).Tag = "auto_record";
            RecordingAutoRecordToggle = AddToggle(autoRecordCard, RecordingDisplayToggle_Changed, "自动开始录制");
            AddRecordingSettingCard(recording, out StackPanel cleanupCard).Tag = "auto_cleanup";
            RecordingCleanupToggle = AddToggle(cleanupCard, RecordingDisplayToggle_Changed, "自动清理录像");

            // The three mode cards have no preview handler and share
            // RecordingMode_MouseLeftButtonDown; each holds its label and one ellipse kept as its
            // dot field.
            RetentionModeCard = AddCard(recording, null, RecordingMode_MouseLeftButtonDown, out StackPanel retentionMode, "陪玩留存");
            RetentionModeCard.Tag = "retention";
            RetentionModeDot = AddTo(retentionMode, new Ellipse());
            EditModeCard = AddCard(recording, null, RecordingMode_MouseLeftButtonDown, out StackPanel editMode, "素材剪辑");
            EditModeCard.Tag = "edit";
            EditModeDot = AddTo(editMode, new Ellipse());
            CustomModeCard = AddCard(recording, null, RecordingMode_MouseLeftButtonDown, out StackPanel customMode, "自定义");
            CustomModeCard.Tag = "custom";
            CustomModeDot = AddTo(customMode, new Ellipse());

            AddRecordingSettingCard(recording, out _, "录像声音设置").Tag = "audio_settings";
            // The library card passes the same handler for both the tunnelling and the bubbling
            // press, and its body is discarded.
            AddCard(recording, RecordingLibraryCard_MouseLeftButtonDown, RecordingLibraryCard_MouseLeftButtonDown, out _, "录像库");
            AddRecordingSettingCard(recording, out StackPanel processCard).Tag = "process_recording";
            RecordingProcessToggle = AddToggle(processCard, RecordingDisplayToggle_Changed, "游戏进程录制");
            AddRecordingSettingCard(recording, out StackPanel displayRecordingCard).Tag = "display_recording";
            RecordingDisplayRecordingToggle = AddToggle(displayRecordingCard, RecordingDisplayToggle_Changed, "显示器录制");
            AddRecordingSaveModeCard(recording, out StackPanel ordinaryRecordingCard).Tag = "ordinary_recording";
            RecordingOrdinaryRecordingToggle = AddToggle(ordinaryRecordingCard, RecordingDisplayToggle_Changed, "普通录像");
            AddRecordingSaveModeCard(recording, out StackPanel highlightRecordingCard).Tag = "highlight_recording";
            RecordingHighlightRecordingToggle = AddToggle(highlightRecordingCard, RecordingDisplayToggle_Changed, "高光录像");
            // These two toggles sit directly in the stack rather than inside a card.
            RecordingAntiStutterToggle = AddToggle(recording, RecordingDisplayToggle_Changed, "游戏防卡顿");
            RecordingAutoOptimalToggle = AddToggle(recording, RecordingDisplayToggle_Changed, "匹配最优录");

            // The start button's label is a separate TextBlock kept in a field, so its text can be
            // changed without replacing the button's content.
            RecordingStartButtonText = new TextBlock();
            RecordingStartButton = AddButton(recording, RecordingStartButton_Click, RecordingStartButtonText);
            // All three quick hotkey boxes go through AddRecordingHotkeyTextBox, so they share
            // focus and key capture handlers with the highlight hotkey box in the switch settings
            // overlay.
            RecordingStartStopHotkeyQuickTextBox = AddRecordingHotkeyTextBox(recording);
            RecordingStartStopHotkeyQuickTextBox.Tag = "start_stop";
            RecordingPauseResumeHotkeyQuickTextBox = AddRecordingHotkeyTextBox(recording);
            RecordingPauseResumeHotkeyQuickTextBox.Tag = "pause_resume";
            RecordingHighlightHotkeyQuickTextBox = AddRecordingHotkeyTextBox(recording);
            RecordingHighlightHotkeyQuickTextBox.Tag = "highlight";

            AddRecordingSettingCard(recording, out StackPanel retentionCard).Tag = "retention_status";
            RecordingRetentionToggle = AddToggle(retentionCard, RecordingDisplayToggle_Changed, "留存显示");
            RecordingDurationStatusBadge = AddTo(recording, new Border());

            // A second, compact card sequence: none of its elements is kept in a field, and it
            // uses the same handlers as the main layout, so those handlers reach these controls
            // only through their sender.
            StackPanel compactLayout = AddStack(recording);
            AddRecordingSettingCard(compactLayout, out _);
            AddRecordingSettingCard(compactLayout, out _);
            // Three mode cards whose bodies are discarded, so unlike the cards above they hold no
            // dot ellipse.
            for (int i = 0; i < 3; i++)
            {
                AddCard(compactLayout, null, RecordingMode_MouseLeftButtonDown, out _);
            }
            AddRecordingSettingCard(compactLayout, out _);
            AddCard(compactLayout, null, RecordingLibraryCard_MouseLeftButtonDown, out _);
            AddButton(compactLayout, RecordingStartButton_Click);
            AddRecordingSettingCard(compactLayout, out _);
            AddRecordingSettingCard(compactLayout, out _);
            AddRecordingSaveModeCard(compactLayout, out _);
            AddRecordingSaveModeCard(compactLayout, out _);
            for (int i = 0; i < 3; i++)
            {
                AddRecordingHotkeyTextBox(compactLayout);
            }
            AddRecordingSettingCard(compactLayout, out _);

            // The overlays are built last so they are appended after the recording stack in
            // RecordingCompanionContent and draw over it when shown; AddOverlay starts them
            // collapsed.
            BuildCustomRecordingSettingsOverlay();
            BuildRecordingSwitchSettingsOverlay();
        }

        /// <summary>
        /// The resolution, frame rate, quality and bitrate combo boxes all report to one shared
        /// selection handler, while a separate button carries CustomRecordingSettingsApply_Click.
        /// </summary>
        private void BuildCustomRecordingSettingsOverlay()
        {
            CustomRecordingSettingsOverlay = AddOverlay(RecordingCompanionContent, out StackPanel customSettings);
            AddButton(customSettings, CustomRecordingSettingsClose_Click, "关闭");
            CustomResolutionComboBox = AddComboBox(customSettings, CustomRecordingSettings_SelectionChanged);
            CustomFpsComboBox = AddComboBox(customSettings, CustomRecordingSettings_SelectionChanged);
            CustomQualityComboBox = AddComboBox(customSettings, CustomRecordingSettings_SelectionChanged);
            CustomBitrateComboBox = AddComboBox(customSettings, CustomRecordingSettings_SelectionChanged);
            CustomRecordingSettingsDetailText = AddText(customSettings);
            AddButton(customSettings, CustomRecordingSettingsApply_Click, "保存");
        }

        /// <summary>
        /// One overlay serves several switches: it holds separate panels for auto record,
        /// retention, highlight, cleanup, process and audio settings, alongside a shared title,
        /// state area, description and footer, all in one vertical StackPanel.
        /// </summary>
        private void BuildRecordingSwitchSettingsOverlay()
        {
            RecordingSwitchSettingsOverlay = AddOverlay(RecordingCompanionContent, out StackPanel switchSettings);
            RecordingSwitchSettingsTitleText = AddText(switchSettings);
            // This header button and the footer button both run
            // RecordingSwitchSettingsClose_Click.
            AddButton(switchSettings, RecordingSwitchSettingsClose_Click, "关闭");

            RecordingSwitchSettingsMainTogglePanel = AddBorder(switchSettings, out StackPanel mainToggle);
            RecordingSwitchSettingsStateText = AddText(mainToggle);
            RecordingSwitchSettingsActionButton = AddButton(mainToggle, RecordingSwitchSettingsAction_Click);

            RecordingSwitchSettingsGeneralPanel = AddStack(switchSettings);
            RecordingSwitchSettingsDescriptionText = AddText(RecordingSwitchSettingsGeneralPanel);
            RecordingSwitchSettingsNoticeText = AddText(RecordingSwitchSettingsGeneralPanel);
            RecordingSwitchSettingsItemsTitleText = AddText(RecordingSwitchSettingsGeneralPanel);

            // The auto record panel, like the process panel below, is created empty here.
            RecordingAutoRecordSettingsPanel = AddStack(switchSettings);

            RecordingRetentionSettingsPanel = AddStack(switchSettings);
            RecordingRetentionDaysTextBox = AddTextBox(RecordingRetentionSettingsPanel);
            RecordingRetentionDailyHoursTextBox = AddTextBox(RecordingRetentionSettingsPanel);

            RecordingHighlightSettingsPanel = AddStack(switchSettings);
            RecordingHighlightHotkeyLabelText = AddText(RecordingHighlightSettingsPanel);
            // The highlight hotkey box gets the same focus and key capture wiring as the quick
            // hotkey boxes on the page.
            RecordingHighlightHotkeyTextBox = AddRecordingHotkeyTextBox(RecordingHighlightSettingsPanel);
            // Before and after seconds sit side by side in a two-column grid; no lost-focus
            // handler is passed, unlike the resolution pairs.
            RecordingHighlightDurationPanel = AddTextBoxPair(RecordingHighlightSettingsPanel, out RecordingHighlightBeforeSecondsTextBox, out RecordingHighlightAfterSecondsTextBox);

            RecordingCleanupSettingsPanel = AddStack(switchSettings);
            RecordingCleanupRetentionDaysTextBox = AddTextBox(RecordingCleanupSettingsPanel);

            RecordingProcessSettingsPanel = AddStack(switchSettings);

            RecordingAudioSettingsPanel = AddStack(switchSettings);
            // Each audio source gets an enable check box and a device combo box with no handlers
            // here, a volume slider and its value text; both sliders share
            // RecordingAudioVolumeSlider_ValueChanged, which can tell them apart only by sender.
            RecordingSystemAudioCheckBox = AddCheckBox(RecordingAudioSettingsPanel, content: "系统声音");
            RecordingSystemAudioDeviceComboBox = AddComboBox(RecordingAudioSettingsPanel);
            RecordingSystemAudioVolumeSlider = AddSlider(RecordingAudioSettingsPanel, RecordingAudioVolumeSlider_ValueChanged);
            RecordingSystemAudioVolumeText = AddText(RecordingAudioSettingsPanel);
            RecordingMicrophoneCheckBox = AddCheckBox(RecordingAudioSettingsPanel, content: "麦克风");
            RecordingMicrophoneDeviceComboBox = AddComboBox(RecordingAudioSettingsPanel);
            RecordingMicrophoneVolumeSlider = AddSlider(RecordingAudioSettingsPanel, RecordingAudioVolumeSlider_ValueChanged);
            RecordingMicrophoneVolumeText = AddText(RecordingAudioSettingsPanel);

            RecordingSwitchSettingsFooterPanel = AddBorder(switchSettings, out StackPanel footer);
            RecordingSwitchSettingsDetailText = AddText(footer);
            AddButton(footer, RecordingSwitchSettingsClose_Click, "关闭");
        }

        /// <summary>
        /// Game page: resolution summary, five tab buttons, an info bar, then every tab's panel
        /// appended to one vertical stack, from the resolution card through the filter panel.
        /// </summary>
        private void BuildGameCompanionContent(Panel pageHost)
        {
            GameCompanionContent = AddTo(pageHost, new Grid());
            StackPanel game = AddStack(GameCompanionContent);

            GameResolutionSummaryText = AddText(game);

            StackPanel pageTabs = AddStack(game, Orientation.Horizontal);
            // All five tab buttons share ValorantCompanionPageButton_Click, so the sender's Tag,
            // the page key, is what identifies the tab.
            ValorantPageAButton = AddButton(pageTabs, ValorantCompanionPageButton_Click, "游戏优化");
            ValorantPageAButton.Tag = "A";
            ValorantPageBButton = AddButton(pageTabs, ValorantCompanionPageButton_Click, "练枪练枪");
            ValorantPageBButton.Tag = "B";
            ValorantPageCButton = AddButton(pageTabs, ValorantCompanionPageButton_Click, "游戏滤镜");
            ValorantPageCButton.Tag = "C";
            ValorantPageDButton = AddButton(pageTabs, ValorantCompanionPageButton_Click, "EQ 脚步增强");
            ValorantPageDButton.Tag = "D";
            ValorantGame43Button = AddButton(pageTabs, ValorantCompanionPageButton_Click, "4 比 3");
            ValorantGame43Button.Tag = "game43";

            // Info bar with four read-out texts for resolution, refresh, scaling and GPU.
            Game43InfoBar = AddBorder(game, out StackPanel infoBar);
            GameInfoResolutionText = AddText(infoBar);
            GameInfoRefreshText = AddText(infoBar);
            GameInfoScalingText = AddText(infoBar);
            GameInfoGpuText = AddText(infoBar);

            BuildGameResolutionCard(game);
            BuildEqFootstepPanel(game);
            BuildGameCompanionAPanel(game);

            // The type is written with its full path from global:: because this file has no using
            // for the aim trainer namespace.
            AimTrainerPanel = AddTo(game, new global::TaltaTra.Components.AimTrainer.AimTrainerPanel());

            ValorantCompanionPlaceholder = AddBorder(game, out StackPanel placeholder);
            ValorantCompanionPlaceholderTitle = AddText(placeholder);

            // The filter host grid and the unavailable card share one cell; the unavailable card,
            // added second, draws on top while visible.
            GameFilterPanel = AddTo(game, new Grid());
            GameFilterHost = AddTo(GameFilterPanel, new Grid());
            GameFilterUnavailablePanel = AddBorder(GameFilterPanel, out StackPanel filterUnavailable);
            GameFilterUnavailableTitleText = AddText(filterUnavailable);
            GameFilterUnavailableStatusText = AddText(filterUnavailable);
            AddButton(filterUnavailable, GameFilterDownloadButton_Click, "下载组件");
        }

        /// <summary>
        /// Primary and secondary resolution controls share one card. The primary preset and scale
        /// mode combo boxes both use GameResolutionSettings_SelectionChanged, while the secondary
        /// controls have their own handlers.
        /// </summary>
        private void BuildGameResolutionCard(Panel game)
        {
            Game43SettingsCard = AddBorder(game, out StackPanel resolution);

            GameResolutionPresetComboBox = AddComboBox(resolution, GameResolutionSettings_SelectionChanged);
            // DropDownOpened runs its handler every time the list opens, separately from
            // SelectionChanged.
            GameResolutionPresetComboBox.DropDownOpened += GameResolutionPresetComboBox_DropDownOpened;
            // GameResolutionQhdPresetItem is created here and kept in a field, so the list already
            // holds this one entry before any other items are added. Each item's Tag is the preset
            // the settings store: the QHD preset, the 1280x882 default, or "custom".
            GameResolutionQhdPresetItem = new ComboBoxItem { Tag = "2088x1440", Content = "2088 x 1440" };
            GameResolutionPresetComboBox.Items.Add(GameResolutionQhdPresetItem);
            GameResolutionPresetComboBox.Items.Add(new ComboBoxItem { Tag = "1280x882", Content = "1280 x 882" });
            GameResolutionPresetComboBox.Items.Add(new ComboBoxItem { Tag = "custom", Content = "自定义" });
            // Width and height boxes share GameResolutionCustomResolution_LostFocus, so an edit is
            // handled when either box loses focus rather than on each keystroke.
            GameResolutionCustomPanel = AddTextBoxPair(resolution, out GameResolutionCustomWidthTextBox, out GameResolutionCustomHeightTextBox, GameResolutionCustomResolution_LostFocus);
            GameResolutionScaleModeComboBox = AddComboBox(resolution, GameResolutionSettings_SelectionChanged);
            GameResolutionScaleModeComboBox.Items.Add(new ComboBoxItem { Tag = "stretch", Content = "全屏缩放" });
            GameResolutionScaleModeComboBox.Items.Add(new ComboBoxItem { Tag = "aspect", Content = "保持纵横比" });
            GameResolutionScaleModeComboBox.Items.Add(new ComboBoxItem { Tag = "center", Content = "居中显示" });
            GameResolutionSupportText = AddText(resolution);
            GameResolutionApplyButton = AddButton(resolution, GameResolutionApplyButton_Click, "一键启用");
            GameResolutionRestoreButton = AddButton(resolution, GameResolutionRestoreButton_Click, "一键恢复");

            SecondaryResolutionPresetComboBox = AddComboBox(resolution, SecondaryResolutionSettings_SelectionChanged);
            SecondaryResolutionPresetComboBox.Items.Add(new ComboBoxItem { Tag = "1440x1080", Content = "1440 x 1080" });
            SecondaryResolutionPresetComboBox.Items.Add(new ComboBoxItem { Tag = "custom", Content = "自定义" });
            SecondaryResolutionCustomPanel = AddTextBoxPair(resolution, out SecondaryResolutionCustomWidthTextBox, out SecondaryResolutionCustomHeightTextBox, SecondaryResolutionCustomResolution_LostFocus);
            SecondaryResolutionApplyButton = AddButton(resolution, SecondaryResolutionApplyButton_Click, "切换到二次分辨率");
            SecondaryResolutionRestoreButton = AddButton(resolution, SecondaryResolutionRestoreButton_Click, "恢复一次分辨率");
            // The secondary hotkey boxes listen on PreviewKeyDown, which tunnels to the handler
            // before the TextBox processes the key as text, so a handler can capture a key
            // combination and mark it handled.
            SecondaryResolutionHotkeyTextBox = AddTextBox(resolution);
            SecondaryResolutionHotkeyTextBox.PreviewKeyDown += SecondaryResolutionHotkeyTextBox_PreviewKeyDown;
            SecondaryResolutionRestoreHotkeyTextBox = AddTextBox(resolution);
            SecondaryResolutionRestoreHotkeyTextBox.PreviewKeyDown += SecondaryResolutionRestoreHotkeyTextBox_PreviewKeyDown;
        }

        /// <summary>
        /// Footstep EQ: preset and device selectors, status texts, five effect sliders, a curve
        /// canvas and ten band controls, plus enable and restore buttons.
        /// </summary>
        private void BuildEqFootstepPanel(Panel game)
        {
            EqFootstepPanel = AddBorder(game, out StackPanel eq);

            AutoEqFootstepCheckBox = AddCheckBox(eq, content: "自动 EQ 脚步增强");
            // These two are TextBlocks created by AddText, with no handlers wired in this builder.
            EqFootstepFavoriteButton = AddText(eq);
            EqFootstepPowerButton = AddText(eq);
            EqFootstepPresetComboBox = AddComboBox(eq, EqFootstepPresetComboBox_SelectionChanged);
            EqFootstepDeviceComboBox = AddComboBox(eq, EqFootstepDeviceComboBox_SelectionChanged);
            EqFootstepDeviceStatusText = AddText(eq);
            // The spectrum polyline goes into the stack, outside the curve canvas.
            EqFootstepSpectrumLine = AddTo(eq, new Polyline());
            EqFootstepStatusText = AddText(eq);

            // Each effect row is a slider with its value text; all five sliders share
            // EqEffectSlider_ValueChanged.
            EqEffectFidelitySlider = AddEqEffect(eq, out EqEffectFidelityValueText);
            EqEffectAmbienceSlider = AddEqEffect(eq, out EqEffectAmbienceValueText);
            EqEffectSurroundSlider = AddEqEffect(eq, out EqEffectSurroundValueText);
            EqEffectDynamicBoostSlider = AddEqEffect(eq, out EqEffectDynamicBoostValueText);
            EqEffectBassSlider = AddEqEffect(eq, out EqEffectBassValueText);

            EqFootstepCurveCanvas = AddTo(eq, new Canvas());
            // Canvas children use absolute coordinates that do not follow the canvas size on their
            // own, so SizeChanged is the hook for repositioning them after a resize.
            EqFootstepCurveCanvas.SizeChanged += EqFootstepCurveCanvas_SizeChanged;

            // Canvas children draw in insertion order: the ten grid lines first, then the filled
            // area, the curve line, the ten value labels and finally the ten points, which
            // therefore sit on top of everything else.
            EqBandGridLine0 = AddTo(EqFootstepCurveCanvas, new Line());
            EqBandGridLine1 = AddTo(EqFootstepCurveCanvas, new Line());
            EqBandGridLine2 = AddTo(EqFootstepCurveCanvas, new Line());
            EqBandGridLine3 = AddTo(EqFootstepCurveCanvas, new Line());
            EqBandGridLine4 = AddTo(EqFootstepCurveCanvas, new Line());
            EqBandGridLine5 = AddTo(EqFootstepCurveCanvas, new Line());
            EqBandGridLine6 = AddTo(EqFootstepCurveCanvas, new Line());
            EqBandGridLine7 = AddTo(EqFootstepCurveCanvas, new Line());
            EqBandGridLine8 = AddTo(EqFootstepCurveCanvas, new Line());
            EqBandGridLine9 = AddTo(EqFootstepCurveCanvas, new Line());

            EqFootstepCurveFill = AddTo(EqFootstepCurveCanvas, new Polygon());
            EqFootstepCurveLine = AddTo(EqFootstepCurveCanvas, new Polyline());

            EqBand0ValueText = AddText(EqFootstepCurveCanvas);
            EqBand1ValueText = AddText(EqFootstepCurveCanvas);
            EqBand2ValueText = AddText(EqFootstepCurveCanvas);
            EqBand3ValueText = AddText(EqFootstepCurveCanvas);
            EqBand4ValueText = AddText(EqFootstepCurveCanvas);
            EqBand5ValueText = AddText(EqFootstepCurveCanvas);
            EqBand6ValueText = AddText(EqFootstepCurveCanvas);
            EqBand7ValueText = AddText(EqFootstepCurveCanvas);
            EqBand8ValueText = AddText(EqFootstepCurveCanvas);
            EqBand9ValueText = AddText(EqFootstepCurveCanvas);

            EqFootstepCurvePoint0 = AddTo(EqFootstepCurveCanvas, new Ellipse());
            EqFootstepCurvePoint1 = AddTo(EqFootstepCurveCanvas, new Ellipse());
            EqFootstepCurvePoint2 = AddTo(EqFootstepCurveCanvas, new Ellipse());
            EqFootstepCurvePoint3 = AddTo(EqFootstepCurveCanvas, new Ellipse());
            EqFootstepCurvePoint4 = AddTo(EqFootstepCurveCanvas, new Ellipse());
            EqFootstepCurvePoint5 = AddTo(EqFootstepCurveCanvas, new Ellipse());
            EqFootstepCurvePoint6 = AddTo(EqFootstepCurveCanvas, new Ellipse());
            EqFootstepCurvePoint7 = AddTo(EqFootstepCurveCanvas, new Ellipse());
            EqFootstepCurvePoint8 = AddTo(EqFootstepCurveCanvas, new Ellipse());
            EqFootstepCurvePoint9 = AddTo(EqFootstepCurveCanvas, new Ellipse());

            StackPanel bands = AddStack(eq, Orientation.Horizontal);
            // Each band returns its slider and hands back a label, knob arc and knob dot; all ten
            // sliders share EqBandSlider_ValueChanged, which can tell the bands apart only through
            // its sender.
            EqBand0Slider = AddEqBand(bands, out EqBand0Label, out EqBand0KnobArc, out EqBand0KnobDot);
            EqBand1Slider = AddEqBand(bands, out EqBand1Label, out EqBand1KnobArc, out EqBand1KnobDot);
            EqBand2Slider = AddEqBand(bands, out EqBand2Label, out EqBand2KnobArc, out EqBand2KnobDot);
            EqBand3Slider = AddEqBand(bands, out EqBand3Label, out EqBand3KnobArc, out EqBand3KnobDot);
            EqBand4Slider = AddEqBand(bands, out EqBand4Label, out EqBand4KnobArc, out EqBand4KnobDot);
            EqBand5Slider = AddEqBand(bands, out EqBand5Label, out EqBand5KnobArc, out EqBand5KnobDot);
            EqBand6Slider = AddEqBand(bands, out EqBand6Label, out EqBand6KnobArc, out EqBand6KnobDot);
            EqBand7Slider = AddEqBand(bands, out EqBand7Label, out EqBand7KnobArc, out EqBand7KnobDot);
            EqBand8Slider = AddEqBand(bands, out EqBand8Label, out EqBand8KnobArc, out EqBand8KnobDot);
            EqBand9Slider = AddEqBand(bands, out EqBand9Label, out EqBand9KnobArc, out EqBand9KnobDot);

            EqFootstepEnableButton = AddButton(eq, EqFootstepEnableButton_Click, "启用 EQ 脚步增强");
            EqFootstepRestoreButton = AddButton(eq, EqFootstepRestoreButton_Click, "关闭 EQ 脚步增强");
        }

        /// <summary>
        /// Optimisation panel: enable-all and restore buttons, a progress bar with text, and six
        /// expandable options, each with a header toggle and a body of sub-toggles or radio
        /// choices.
        /// </summary>
        private void BuildGameCompanionAPanel(Panel game)
        {
            ValorantPageAPanel = AddBorder(game, out StackPanel optimization);

            GameCompanionAEnableAllButton = AddButton(optimization, GameCompanionAEnableAllButton_Click, "一键优化");
            GameCompanionARestoreDefaultButton = AddButton(optimization, GameCompanionARestoreDefaultButton_Click, "恢复默认设置");
            GameCompanionAOperationProgressPanel = AddStack(optimization);
            GameCompanionAOperationProgressBar = AddTo(GameCompanionAOperationProgressPanel, new ProgressBar());
            GameCompanionAOperationProgressText = AddText(GameCompanionAOperationProgressPanel);

            // Each expander body is its own StackPanel, so radio buttons without a GroupName are
            // exclusive only within one option: the three power plan choices form one group, the
            // background service choices another, and so on.
            GameCompanionAPowerPlanExpander = AddOptionExpander(optimization, out GameCompanionAPowerPlanArrowText, out GameCompanionAPowerPlanStatusText, out GameCompanionAPowerPlanToggle, GameCompanionAOptionToggle_Changed, out StackPanel powerPlanChoices);
            GameCompanionAPowerPlanToggle.Content = "电源计划";
            GameCompanionAPowerPlanSystemRadio = AddSubChoice(powerPlanChoices, "系统高性能");
            GameCompanionAPowerPlanIntelRadio = AddSubChoice(powerPlanChoices, "Intel 推荐");
            GameCompanionAPowerPlanAmdRadio = AddSubChoice(powerPlanChoices, "AMD 推荐");

            // The compatibility toggle alone reports to GameStabilityMembershipSelection_Changed
            // instead of GameCompanionAOptionToggle_Changed.
            GameCompanionACompatibilityExpander = AddOptionExpander(optimization, out GameCompanionACompatibilityArrowText, out GameCompanionACompatibilityStatusText, out GameCompanionACompatibilityToggle, GameStabilityMembershipSelection_Changed, out StackPanel compatibilityItems);
            GameCompanionACompatibilityToggle.Content = "兼容性";
            // The eight compatibility and five low-latency sub-toggles are not kept in fields; all
            // report to GameCompanionASubToggle_Changed, which receives them only as senders and
            // reads the option key from Tag. The compatibility toggles carry the eight stability
            // keys of GameOptimizationMembershipPolicy; the low-latency ones have no key in the code.
            foreach ((string key, string label) in new[] { ("kernelIsolationOff", "关闭内核隔离"), ("clockTimezoneFix", "时钟时区修复"), ("windowsGameMode", "Windows 游戏模式"), ("gameSchedulingResponse", "游戏调度响应"), ("xboxGameBarOff", "关闭 Xbox Game Bar"), ("windowsBackgroundRecordingOff", "关闭 Windows 后台录制"), ("windowsGameCaptureOff", "关闭 Windows 游戏捕获"), ("windowsNotificationsOff", "关闭 Windows 通知") })
            {
                AddToggle(compatibilityItems, GameCompanionASubToggle_Changed, label).Tag = key;
            }

            GameCompanionALowLatencyExpander = AddOptionExpander(optimization, out GameCompanionALowLatencyArrowText, out GameCompanionALowLatencyStatusText, out GameCompanionALowLatencyToggle, GameCompanionAOptionToggle_Changed, out StackPanel lowLatencyItems);
            GameCompanionALowLatencyToggle.Content = "低延迟";
            for (int i = 0; i < 5; i++)
            {
                AddToggle(lowLatencyItems, GameCompanionASubToggle_Changed);
            }

            GameCompanionABackgroundServiceExpander = AddOptionExpander(optimization, out GameCompanionABackgroundServiceArrowText, out GameCompanionABackgroundServiceStatusText, out GameCompanionABackgroundServiceToggle, GameCompanionAOptionToggle_Changed, out StackPanel backgroundServiceChoices);
            GameCompanionABackgroundServiceToggle.Content = "后台服务";
            // The three background service, three GPU and two process priority choices are created
            // without fields; AddSubChoice wires each to GameCompanionASubChoice_Checked.
            for (int i = 0; i < 3; i++)
            {
                AddSubChoice(backgroundServiceChoices);
            }

            GameCompanionAGpuPerformanceExpander = AddOptionExpander(optimization, out GameCompanionAGpuPerformanceArrowText, out GameCompanionAGpuPerformanceStatusText, out GameCompanionAGpuPerformanceToggle, GameCompanionAOptionToggle_Changed, out StackPanel gpuPerformanceChoices);
            GameCompanionAGpuPerformanceToggle.Content = "GPU 性能";
            for (int i = 0; i < 3; i++)
            {
                AddSubChoice(gpuPerformanceChoices);
            }

            GameCompanionAProcessPriorityExpander = AddOptionExpander(optimization, out GameCompanionAProcessPriorityArrowText, out GameCompanionAProcessPriorityStatusText, out GameCompanionAProcessPriorityToggle, GameCompanionAOptionToggle_Changed, out StackPanel processPriorityChoices);
            GameCompanionAProcessPriorityToggle.Content = "进程优先级";
            for (int i = 0; i < 2; i++)
            {
                AddSubChoice(processPriorityChoices);
            }
        }

        /// <summary>
        /// Desktop module frame: title, preview buttons, game mode check boxes, a settings panel,
        /// six feature cards and a detail area whose three views share one grid cell.
        /// </summary>
        private void BuildEmbeddedModuleFrame(Panel pageHost)
        {
            EmbeddedModuleFrame = AddBorder(pageHost, out StackPanel module);

            EmbeddedTitleText = AddText(module);
            // Both unnamed buttons and GameModeButton share FeaturePreview_Click with the two
            // entry option buttons further down; each Tag is the feature name it sends.
            AddButton(module, FeaturePreview_Click, "启用美化桌面").Tag = "one-click-beauty";
            AddButton(module, FeaturePreview_Click, "关闭美化桌面").Tag = "close-all-beauty";
            GameModeButton = AddButton(module, FeaturePreview_Click);
            GameModeButton.Tag = "game-mode";
            // These two check boxes get no change handler here.
            AutoBeautyCheckBox = AddCheckBox(module, content: "自动美化桌面");
            AutoGameModeCheckBox = AddCheckBox(module, content: "自动游戏模式");
            AddButton(module, ToggleGameSettings_Click, "游戏设置");
            ModuleStateText = AddText(module);

            // The two auto-pause check boxes report both Checked and Unchecked to
            // GameSettings_Changed; the memory threshold box is handled on LostFocus, so typing
            // alone does not run its handler.
            GameSettingsPanel = AddBorder(module, out StackPanel gameSettings);
            AutoPauseFullscreenCheckBox = AddCheckBox(gameSettings, GameSettings_Changed, "全屏时自动暂停");
            AutoPauseHighMemoryCheckBox = AddCheckBox(gameSettings, GameSettings_Changed, "高内存时自动暂停");
            HighMemoryThresholdTextBox = AddTextBox(gameSettings);
            HighMemoryThresholdTextBox.LostFocus += HighMemoryThresholdTextBox_LostFocus;

            // With neither Rows nor Columns set, UniformGrid lays out a square of side
            // ceil(sqrt(n)) over visible children, so six cards give a 3 by 3 grid with the last
            // row empty.
            UniformGrid featureCards = AddTo(module, new UniformGrid());
            DockFeatureCard = AddCard(featureCards, null, FeatureCard_MouseLeftButtonDown, out StackPanel dockCard);
            DockFeatureCard.Tag = "dock";
            DockFeatureToggle = AddToggle(dockCard, content: "Dock");
            AudioFeatureCard = AddCard(featureCards, null, FeatureCard_MouseLeftButtonDown, out StackPanel audioCard);
            AudioFeatureCard.Tag = "audio-visualizer";
            AudioFeatureToggle = AddToggle(audioCard, content: "声音律动");
            ClockFeatureCard = AddCard(featureCards, null, FeatureCard_MouseLeftButtonDown, out StackPanel clockCard);
            ClockFeatureCard.Tag = "clock";
            ClockFeatureToggle = AddToggle(clockCard, content: "时钟");
            PetFeatureCard = AddCard(featureCards, null, FeatureCard_MouseLeftButtonDown, out StackPanel petCard);
            PetFeatureCard.Tag = "pet";
            PetFeatureToggle = AddToggle(petCard, content: "小猫桌宠");
            // The wallpaper card differs from the others: it uses
            // WallpaperLibrary_MouseLeftButtonDown and holds no toggle.
            WallpaperFeatureCard = AddCard(featureCards, null, WallpaperLibrary_MouseLeftButtonDown, out _, "壁纸库");
            WindowsUiFeatureCard = AddCard(featureCards, null, FeatureCard_MouseLeftButtonDown, out StackPanel windowsUiCard);
            WindowsUiFeatureCard.Tag = "windows-ui";
            WindowsUiFeatureToggle = AddToggle(windowsUiCard, content: "Windows UI");

            // The detail title is a pressable card wired to
            // WallpaperRuntimeToggle_MouseLeftButtonDown.
            FeatureDetailTitleFrame = AddCard(module, null, WallpaperRuntimeToggle_MouseLeftButtonDown, out StackPanel detailTitle);
            FeatureDetailTitle = AddText(detailTitle);

            // The entry options, Windows UI options and wallpaper preview all sit in the same cell
            // of this grid, so visibility decides which view shows.
            FeatureDetailContentGrid = AddTo(module, new Grid());
            FeatureEntryOptionsPanel = AddTo(FeatureDetailContentGrid, new UniformGrid());
            FeatureEntryPrimaryButton = AddButton(FeatureEntryOptionsPanel, FeaturePreview_Click);
            FeatureEntrySecondaryButton = AddButton(FeatureEntryOptionsPanel, FeaturePreview_Click);
            WindowsUiOptionsPanel = AddTo(FeatureDetailContentGrid, new UniformGrid());
            WindowsUiHideDesktopToggle = AddToggle(WindowsUiOptionsPanel, content: "隐藏桌面图标");
            WindowsUiTaskbarEffectToggle = AddToggle(WindowsUiOptionsPanel, content: "任务栏透明");
            WindowsUiTaskbarAutoHideToggle = AddToggle(WindowsUiOptionsPanel, content: "任务栏自动隐藏");
            // The preview Image has its own field apart from the border field that wraps it, so
            // the picture and its frame can be reached separately.
            LastWallpaperPreviewImage = new Image();
            LastWallpaperPreviewFrame = AddTo(FeatureDetailContentGrid, new Border { Child = LastWallpaperPreviewImage });
        }

        /// <summary>
        /// Overlays are appended to ShellRootGrid after every page, so they draw above the whole
        /// shell; each spans both columns and starts collapsed. If two are visible at once, the
        /// later one draws above, leaving GameOptimizationResultOverlay on top.
        /// </summary>
        private void BuildOverlays()
        {
            // The expanded filter overlay wraps its host grid directly instead of using
            // AddOverlay, so it has no StackPanel body and sets Collapsed and its column span
            // itself.
            GameFilterExpandedHost = new Grid();
            GameFilterExpandedOverlay = AddTo(ShellRootGrid, new Grid { Visibility = Visibility.Collapsed });
            GameFilterExpandedOverlay.Children.Add(GameFilterExpandedHost);
            Grid.SetColumnSpan(GameFilterExpandedOverlay, 2);

            ComponentUpdatePromptOverlay = AddOverlay(ShellRootGrid, out StackPanel updatePrompt);
            ComponentUpdatePromptTitleText = AddText(updatePrompt);
            ComponentUpdatePromptVersionText = AddText(updatePrompt);
            // The skip button is kept in a field; the update-now button is not.
            ComponentUpdateSkipButton = AddButton(updatePrompt, ComponentUpdateSkipButton_Click, "跳过此版本");
            AddButton(updatePrompt, ComponentUpdateNowButton_Click, "立即更新");

            ComponentRestartPromptOverlay = AddOverlay(ShellRootGrid, out StackPanel restartPrompt);
            ComponentRestartPromptMessageText = AddText(restartPrompt);
            AddButton(restartPrompt, ComponentRestartLaterButton_Click, "稍后重启");
            AddButton(restartPrompt, ComponentRestartNowButton_Click, "立即重启");

            ShutdownFailureOverlay = AddOverlay(ShellRootGrid, out StackPanel shutdownFailure);
            ShutdownFailureTitleText = AddText(shutdownFailure);
            ShutdownFailureMessageText = AddText(shutdownFailure);
            AddButton(shutdownFailure, ShutdownFailureReturnButton_Click, "返回");

            RecordingComponentDownloadOverlay = AddOverlay(ShellRootGrid, out StackPanel componentDownload);
            RecordingComponentDownloadTitleText = AddText(componentDownload);
            // The route combo box gets no selection handler here; each item's Tag names a
            // ComponentDownloadRoute, with Automatic first for the overlay's SelectedIndex 0.
            RecordingComponentDownloadRouteComboBox = AddComboBox(componentDownload);
            RecordingComponentDownloadRouteComboBox.Items.Add(new ComboBoxItem { Tag = "Automatic", Content = "自动" });
            RecordingComponentDownloadRouteComboBox.Items.Add(new ComboBoxItem { Tag = "Line1", Content = "线路 1" });
            RecordingComponentDownloadRouteComboBox.Items.Add(new ComboBoxItem { Tag = "Line2", Content = "线路 2" });
            RecordingComponentDownloadRouteComboBox.Items.Add(new ComboBoxItem { Tag = "Line3", Content = "线路 3" });
            RecordingComponentDownloadStatusText = AddText(componentDownload);
            RecordingComponentDownloadSizeText = AddText(componentDownload);
            RecordingComponentDownloadSpeedText = AddText(componentDownload);
            RecordingComponentDownloadProgressBar = AddTo(componentDownload, new ProgressBar());
            RecordingComponentDownloadCancelButton = AddButton(componentDownload, RecordingComponentDownloadCancelButton_Click);
            RecordingComponentDownloadStartButton = AddButton(componentDownload, RecordingComponentDownloadStartButton_Click);

            EqFootstepPresetSaveOverlay = AddOverlay(ShellRootGrid, out StackPanel presetSave);
            // The two cancel buttons of the preset save dialog share
            // EqFootstepPresetSaveCancel_Click.
            AddButton(presetSave, EqFootstepPresetSaveCancel_Click, "取消");
            EqFootstepPresetNameTextBox = AddTextBox(presetSave);
            EqFootstepPresetNameErrorText = AddText(presetSave);
            AddButton(presetSave, EqFootstepPresetSaveCancel_Click, "取消");
            AddButton(presetSave, EqFootstepPresetSaveConfirm_Click, "保存");

            DispatchFailurePopup = AddOverlay(ShellRootGrid, out StackPanel dispatchFailure);
            DispatchFailureTitleText = AddText(dispatchFailure);
            DispatchFailureMessageText = AddText(dispatchFailure);
            AddButton(dispatchFailure, DispatchFailureCloseButton_Click, "关闭");

            GameResolutionFailureOverlay = AddOverlay(ShellRootGrid, out StackPanel resolutionFailureHost);
            // The failure card sits in its own border inside the overlay body, and its close and
            // cancel buttons share GameResolutionFailureClose_Click.
            GameResolutionFailureCard = AddBorder(resolutionFailureHost, out StackPanel resolutionFailure);
            GameResolutionFailureTitleText = AddText(resolutionFailure);
            GameResolutionFailureCloseButton = AddButton(resolutionFailure, GameResolutionFailureClose_Click, "关闭");
            GameResolutionFailureMessageText = AddText(resolutionFailure);
            GameResolutionInitializationHintText = AddText(resolutionFailure);
            GameResolutionInitializationProgressBar = AddTo(resolutionFailure, new ProgressBar());
            GameResolutionInitializeButton = AddButton(resolutionFailure, GameResolutionInitializeButton_Click);
            GameResolutionFailureCancelButton = AddButton(resolutionFailure, GameResolutionFailureClose_Click);

            GameResolutionConfirmOverlay = AddOverlay(ShellRootGrid, out StackPanel resolutionConfirm);
            // Message and countdown texts sit above a restore button and a keep button.
            GameResolutionConfirmMessageText = AddText(resolutionConfirm);
            GameResolutionConfirmCountdownText = AddText(resolutionConfirm);
            AddButton(resolutionConfirm, GameResolutionConfirmRestore_Click, "恢复原始显示设置");
            AddButton(resolutionConfirm, GameResolutionConfirmKeep_Click, "保留设置");

            GameOptimizationResultOverlay = AddOverlay(ShellRootGrid, out StackPanel optimizationResultHost);
            GameOptimizationResultCard = AddBorder(optimizationResultHost, out StackPanel optimizationResult);
            GameOptimizationResultIconText = AddTo(optimizationResult, new PublicVectorIcon());
            GameOptimizationResultTitleText = AddText(optimizationResult);
            GameOptimizationResultMessageText = AddText(optimizationResult);
            GameOptimizationRestartNoticeText = AddText(optimizationResult);
            AddButton(optimizationResult, GameOptimizationResultClose_Click, "关闭");
        }

        /// <summary>
        /// Builds one horizontal row appended to parent, returning the enable button and passing
        /// the status text out.
        /// </summary>
        private static Button AddHomeFeature(Panel parent, out TextBlock statusText, RoutedEventHandler enableClick)
        {
            StackPanel row = AddStack(parent, Orientation.Horizontal);
            statusText = AddText(row);
            return AddButton(row, enableClick);
        }

        /// <summary>
        /// Attaches a tunnelling handler as well as the normal one: a toggle inside the card is a
        /// ButtonBase, which marks the bubbling MouseLeftButtonDown handled, so only the preview
        /// handler sees presses that land on the toggle.
        /// </summary>
        private Border AddRecordingSettingCard(Panel parent, out StackPanel body, string? content = null)
        {
            return AddCard(parent, RecordingSettingCard_PreviewMouseLeftButtonDown, RecordingSettingCard_MouseLeftButtonDown, out body, content);
        }

        /// <summary>
        /// Uses one handler for both the tunnelling and the bubbling press.
        /// </summary>
        private Border AddRecordingSaveModeCard(Panel parent, out StackPanel body)
        {
            return AddCard(parent, RecordingSaveModeCard_MouseLeftButtonDown, RecordingSaveModeCard_MouseLeftButtonDown, out body);
        }

        /// <summary>
        /// GotKeyboardFocus is raised when the box takes focus, and PreviewKeyDown reaches the
        /// handler before the TextBox turns the key into text.
        /// </summary>
        private TextBox AddRecordingHotkeyTextBox(Panel parent)
        {
            TextBox textBox = AddTextBox(parent);
            textBox.GotKeyboardFocus += RecordingHotkeyTextBox_GotKeyboardFocus;
            textBox.PreviewKeyDown += RecordingHotkeyTextBox_PreviewKeyDown;
            return textBox;
        }

        /// <summary>
        /// Builds a horizontal row of slider and value text, wiring the slider to
        /// EqEffectSlider_ValueChanged.
        /// </summary>
        private Slider AddEqEffect(Panel parent, out TextBlock valueText)
        {
            StackPanel row = AddStack(parent, Orientation.Horizontal);
            Slider slider = AddSlider(row, EqEffectSlider_ValueChanged);
            valueText = AddText(row);
            return slider;
        }

        /// <summary>
        /// A band is a vertical stack of label, knob and slider; the knob's arc and dot share one
        /// grid cell, with the dot drawn over the arc.
        /// </summary>
        private Slider AddEqBand(Panel parent, out TextBlock label, out ShapePath knobArc, out Ellipse knobDot)
        {
            StackPanel band = AddStack(parent);
            label = AddText(band);
            Grid knob = AddTo(band, new Grid());
            knobArc = AddTo(knob, new ShapePath());
            knobDot = AddTo(knob, new Ellipse());
            // Band gains run from -12 to +12 dB, the range every EQ path clamps to.
            Slider slider = AddSlider(band, EqBandSlider_ValueChanged);
            slider.Minimum = -12;
            slider.Maximum = 12;
            return slider;
        }

        /// <summary>
        /// The header row of arrow text, status text and toggle becomes the Expander's Header and
        /// body its Content; Expanded and Collapsed both go to
        /// GameCompanionAExpander_ExpandedCollapsed.
        /// </summary>
        private Expander AddOptionExpander(Panel parent, out TextBlock arrowText, out TextBlock statusText, out ToggleButton toggle, RoutedEventHandler toggleChanged, out StackPanel body)
        {
            StackPanel header = new() { Orientation = Orientation.Horizontal };
            arrowText = AddText(header);
            statusText = AddText(header);
            toggle = AddToggle(header, toggleChanged);
            body = new StackPanel();

            Expander expander = AddTo(parent, new Expander { Header = header, Content = body });
            expander.Expanded += GameCompanionAExpander_ExpandedCollapsed;
            expander.Collapsed += GameCompanionAExpander_ExpandedCollapsed;
            return expander;
        }

        /// <summary>
        /// Radio buttons with no GroupName are exclusive among the children of one parent, so each
        /// body passed in forms its own group.
        /// </summary>
        private RadioButton AddSubChoice(Panel parent, object? content = null)
        {
            RadioButton choice = AddTo(parent, new RadioButton { Content = content });
            choice.Checked += GameCompanionASubChoice_Checked;
            return choice;
        }

        /// <summary>
        /// Appends child to the end of parent's Children and returns it as its own static type, so
        /// callers can store it in a typed field in the same expression. Appending fixes order:
        /// later children draw above earlier ones sharing a cell.
        /// </summary>
        private static T AddTo<T>(Panel parent, T child) where T : UIElement
        {
            parent.Children.Add(child);
            return child;
        }

        /// <summary>
        /// Defaults to vertical, which most builders rely on when they omit the argument.
        /// </summary>
        private static StackPanel AddStack(Panel parent, Orientation orientation = Orientation.Vertical)
        {
            return AddTo(parent, new StackPanel { Orientation = orientation });
        }

        private static TextBlock AddText(Panel parent)
        {
            return AddTo(parent, new TextBlock());
        }

        private static TextBox AddTextBox(Panel parent)
        {
            return AddTo(parent, new TextBox());
        }

        /// <summary>
        /// content defaults to null, giving an empty button until code elsewhere sets it; the click
        /// handler is always attached.
        /// </summary>
        private static Button AddButton(Panel parent, RoutedEventHandler click, object? content = null)
        {
            Button button = AddTo(parent, new Button { Content = content });
            button.Click += click;
            return button;
        }

        /// <summary>
        /// The same handler is attached to Checked and Unchecked, so it runs on every change in
        /// either direction; with null, nothing is attached. content, like AddButton's, defaults to
        /// null.
        /// </summary>
        private static ToggleButton AddToggle(Panel parent, RoutedEventHandler? changed = null, object? content = null)
        {
            ToggleButton toggle = AddTo(parent, new ToggleButton { Content = content });
            if (changed != null)
            {
                toggle.Checked += changed;
                toggle.Unchecked += changed;
            }
            return toggle;
        }

        /// <summary>
        /// Same wiring as AddToggle: one optional handler for both Checked and Unchecked, and an
        /// optional content.
        /// </summary>
        private static CheckBox AddCheckBox(Panel parent, RoutedEventHandler? changed = null, object? content = null)
        {
            CheckBox checkBox = AddTo(parent, new CheckBox { Content = content });
            if (changed != null)
            {
                checkBox.Checked += changed;
                checkBox.Unchecked += changed;
            }
            return checkBox;
        }

        /// <summary>
        /// SelectionChanged is attached only when a handler is given.
        /// </summary>
        private static ComboBox AddComboBox(Panel parent, SelectionChangedEventHandler? selectionChanged = null)
        {
            ComboBox comboBox = AddTo(parent, new ComboBox());
            if (selectionChanged != null)
            {
                comboBox.SelectionChanged += selectionChanged;
            }
            return comboBox;
        }

        /// <summary>
        /// The handler is attached at creation, before any range or value is set, so later code
        /// that sets Minimum, Maximum or Value can raise it too.
        /// </summary>
        private static Slider AddSlider(Panel parent, RoutedPropertyChangedEventHandler<double> valueChanged)
        {
            Slider slider = AddTo(parent, new Slider());
            slider.ValueChanged += valueChanged;
            return slider;
        }

        /// <summary>
        /// Builds a grid of two equal star columns: first stays in column 0 by default and second
        /// goes to column 1. The optional handler is attached to both boxes, so leaving either one
        /// triggers it.
        /// </summary>
        private static Grid AddTextBoxPair(Panel parent, out TextBox first, out TextBox second, RoutedEventHandler? lostFocus = null)
        {
            Grid grid = AddTo(parent, new Grid());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            first = AddTextBox(grid);
            second = AddTextBox(grid);
            Grid.SetColumn(second, 1);
            if (lostFocus != null)
            {
                first.LostFocus += lostFocus;
                second.LostFocus += lostFocus;
            }
            return grid;
        }

        /// <summary>
        /// Wraps a new vertical StackPanel in a Border, appends the border to parent and hands the
        /// panel back as body for the caller to fill.
        /// </summary>
        private static Border AddBorder(Panel parent, out StackPanel body)
        {
            body = new StackPanel();
            return AddTo(parent, new Border { Child = body });
        }

        /// <summary>
        /// Both press handlers are optional; passing null skips that subscription, as the mode
        /// cards do for the preview route. A content label, when given, is the body's first text.
        /// </summary>
        private static Border AddCard(Panel parent, MouseButtonEventHandler? previewMouseDown, MouseButtonEventHandler? mouseDown, out StackPanel body, string? content = null)
        {
            Border card = AddBorder(parent, out body);
            if (content != null)
            {
                AddText(body).Text = content;
            }
            if (previewMouseDown != null)
            {
                card.PreviewMouseLeftButtonDown += previewMouseDown;
            }
            if (mouseDown != null)
            {
                card.MouseLeftButtonDown += mouseDown;
            }
            return card;
        }

        /// <summary>
        /// Overlays start collapsed, so nothing covers the page until code elsewhere shows them,
        /// and span two columns so that in ShellRootGrid they cover both sidebar and page area; in
        /// grids with fewer columns the span is clamped to the columns that exist.
        /// </summary>
        private static Border AddOverlay(Panel parent, out StackPanel body)
        {
            Border overlay = AddBorder(parent, out body);
            overlay.Visibility = Visibility.Collapsed;
            Grid.SetColumnSpan(overlay, 2);
            return overlay;
        }
    }
}
