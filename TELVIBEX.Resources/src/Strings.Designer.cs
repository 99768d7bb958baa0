namespace TELVIBEX.Resources.Localization {
    using System.ComponentModel;
    
    
    /// <summary>
    ///   一个强类型的资源类，用于查找本地化的字符串等。
    /// </summary>
    // 此类是由 StronglyTypedResourceBuilder
    // 类通过类似于 ResGen 或 Visual Studio 的工具自动生成的。
    // 若要添加或移除成员，请编辑 .ResX 文件，然后重新运行 ResGen
    // (以 /str 作为命令选项)，或重新生成 VS 项目。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public partial class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        /// <summary>
        ///   返回此类使用的缓存的 ResourceManager 实例。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new Strings.LangAwareResourceManager("TELVIBEX.Resources.Strings.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   使用此强类型资源类，为所有资源查找
        ///   重写当前线程的 CurrentUICulture 属性。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   查找类似 自动备份当前工作区，防止意外关闭或崩溃导致数据丢失。 的本地化字符串。
        /// </summary>
        public static string AutoBackup_Description {
            get {
                return ResourceManager.GetString("AutoBackup_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 每隔 的本地化字符串。
        /// </summary>
        public static string AutoBackup_Every {
            get {
                return ResourceManager.GetString("AutoBackup_Every", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 分钟备份工作区 的本地化字符串。
        /// </summary>
        public static string AutoBackup_MinutesBackup {
            get {
                return ResourceManager.GetString("AutoBackup_MinutesBackup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 取消 的本地化字符串。
        /// </summary>
        public static string Common_Cancel {
            get {
                return ResourceManager.GetString("Common_Cancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 毫米 的本地化字符串。
        /// </summary>
        public static string Common_Millimeter {
            get {
                return ResourceManager.GetString("Common_Millimeter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 确定 的本地化字符串。
        /// </summary>
        public static string Common_OK {
            get {
                return ResourceManager.GetString("Common_OK", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 选择显示语言。修改后需要关闭系统参数窗口并重启应用程序才能生效。 的本地化字符串。
        /// </summary>
        public static string Language_Description {
            get {
                return ResourceManager.GetString("Language_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 修改语言后建议重启应用程序，确保所有界面元素完全生效。 的本地化字符串。
        /// </summary>
        public static string Language_RestartHint {
            get {
                return ResourceManager.GetString("Language_RestartHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 粗调比例 的本地化字符串。
        /// </summary>
        public static string MoveRotate_CoarseRatio {
            get {
                return ResourceManager.GetString("MoveRotate_CoarseRatio", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 度 的本地化字符串。
        /// </summary>
        public static string MoveRotate_Degree {
            get {
                return ResourceManager.GetString("MoveRotate_Degree", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 细调步长 的本地化字符串。
        /// </summary>
        public static string MoveRotate_FineStep {
            get {
                return ResourceManager.GetString("MoveRotate_FineStep", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 启用键盘微调 的本地化字符串。
        /// </summary>
        public static string MoveRotate_Keyboard {
            get {
                return ResourceManager.GetString("MoveRotate_Keyboard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 毫米 的本地化字符串。
        /// </summary>
        public static string MoveRotate_Millimeter {
            get {
                return ResourceManager.GetString("MoveRotate_Millimeter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 原点位置 的本地化字符串。
        /// </summary>
        public static string MoveRotate_OriginIndex {
            get {
                return ResourceManager.GetString("MoveRotate_OriginIndex", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 原点配置 的本地化字符串。
        /// </summary>
        public static string MoveRotate_PlaceOriginGroup {
            get {
                return ResourceManager.GetString("MoveRotate_PlaceOriginGroup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 旋转角度 的本地化字符串。
        /// </summary>
        public static string MoveRotate_RotateAngle {
            get {
                return ResourceManager.GetString("MoveRotate_RotateAngle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 取消 的本地化字符串。
        /// </summary>
        public static string SystemParameters_Cancel {
            get {
                return ResourceManager.GetString("SystemParameters_Cancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 自动备份 的本地化字符串。
        /// </summary>
        public static string SystemParameters_Cat_AutoBackup {
            get {
                return ResourceManager.GetString("SystemParameters_Cat_AutoBackup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 颜色系统 的本地化字符串。
        /// </summary>
        public static string SystemParameters_Cat_Color {
            get {
                return ResourceManager.GetString("SystemParameters_Cat_Color", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 通用设置 的本地化字符串。
        /// </summary>
        public static string SystemParameters_Cat_General {
            get {
                return ResourceManager.GetString("SystemParameters_Cat_General", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 语言设置 的本地化字符串。
        /// </summary>
        public static string SystemParameters_Cat_Language {
            get {
                return ResourceManager.GetString("SystemParameters_Cat_Language", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 微调与原点 的本地化字符串。
        /// </summary>
        public static string SystemParameters_Cat_MoveRotate {
            get {
                return ResourceManager.GetString("SystemParameters_Cat_MoveRotate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 插件管理器 的本地化字符串。
        /// </summary>
        public static string SystemParameters_Cat_PluginManager {
            get {
                return ResourceManager.GetString("SystemParameters_Cat_PluginManager", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 用户管理器 的本地化字符串。
        /// </summary>
        public static string SystemParameters_Cat_UserManager {
            get {
                return ResourceManager.GetString("SystemParameters_Cat_UserManager", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 工作区设置 的本地化字符串。
        /// </summary>
        public static string SystemParameters_Cat_Workspace {
            get {
                return ResourceManager.GetString("SystemParameters_Cat_Workspace", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 确定 的本地化字符串。
        /// </summary>
        public static string SystemParameters_OK {
            get {
                return ResourceManager.GetString("SystemParameters_OK", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 系统参数 的本地化字符串。
        /// </summary>
        public static string SystemParameters_Title {
            get {
                return ResourceManager.GetString("SystemParameters_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 添加 的本地化字符串。
        /// </summary>
        public static string UserManager_Add {
            get {
                return ResourceManager.GetString("UserManager_Add", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 添加用户 的本地化字符串。
        /// </summary>
        public static string UserManager_AddTitle {
            get {
                return ResourceManager.GetString("UserManager_AddTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 确认 的本地化字符串。
        /// </summary>
        public static string UserManager_Confirm {
            get {
                return ResourceManager.GetString("UserManager_Confirm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 确定要删除用户 ‘{0}’ 吗？ 的本地化字符串。
        /// </summary>
        public static string UserManager_ConfirmDelete {
            get {
                return ResourceManager.GetString("UserManager_ConfirmDelete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 Admin 的本地化字符串。
        /// </summary>
        public static string UserManager_DefaultUser {
            get {
                return ResourceManager.GetString("UserManager_DefaultUser", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 删除 的本地化字符串。
        /// </summary>
        public static string UserManager_Delete {
            get {
                return ResourceManager.GetString("UserManager_Delete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 用户名已存在，请使用其他名称。 的本地化字符串。
        /// </summary>
        public static string UserManager_DuplicateName {
            get {
                return ResourceManager.GetString("UserManager_DuplicateName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 编辑 的本地化字符串。
        /// </summary>
        public static string UserManager_Edit {
            get {
                return ResourceManager.GetString("UserManager_Edit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 编辑用户 的本地化字符串。
        /// </summary>
        public static string UserManager_EditTitle {
            get {
                return ResourceManager.GetString("UserManager_EditTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 用户名： 的本地化字符串。
        /// </summary>
        public static string UserManager_NameLabel {
            get {
                return ResourceManager.GetString("UserManager_NameLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 切换用户时需要输入密码 的本地化字符串。
        /// </summary>
        public static string UserManager_RequirePassword {
            get {
                return ResourceManager.GetString("UserManager_RequirePassword", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 启用密码后，切换用户必须填写密码才能生效。 的本地化字符串。
        /// </summary>
        public static string UserManager_Tip {
            get {
                return ResourceManager.GetString("UserManager_Tip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 用户列表 的本地化字符串。
        /// </summary>
        public static string UserManager_Users {
            get {
                return ResourceManager.GetString("UserManager_Users", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 坐下角 的本地化字符串。
        /// </summary>
        public static string WorkspaceParams_BottomLeft {
            get {
                return ResourceManager.GetString("WorkspaceParams_BottomLeft", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 圆形工作区 的本地化字符串。
        /// </summary>
        public static string WorkspaceParams_CircularWorkspace {
            get {
                return ResourceManager.GetString("WorkspaceParams_CircularWorkspace", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 高度 的本地化字符串。
        /// </summary>
        public static string WorkspaceParams_Height {
            get {
                return ResourceManager.GetString("WorkspaceParams_Height", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 显示中心十字 的本地化字符串。
        /// </summary>
        public static string WorkspaceParams_ShowCenterCross {
            get {
                return ResourceManager.GetString("WorkspaceParams_ShowCenterCross", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 是否显示工作区中心十字? 的本地化字符串。
        /// </summary>
        public static string WorkspaceParams_ShowCenterMark {
            get {
                return ResourceManager.GetString("WorkspaceParams_ShowCenterMark", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 显示工作区 的本地化字符串。
        /// </summary>
        public static string WorkspaceParams_ShowWorkspace {
            get {
                return ResourceManager.GetString("WorkspaceParams_ShowWorkspace", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 工作区尺寸 的本地化字符串。
        /// </summary>
        public static string WorkspaceParams_Size {
            get {
                return ResourceManager.GetString("WorkspaceParams_Size", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 宽度 的本地化字符串。
        /// </summary>
        public static string WorkspaceParams_Width {
            get {
                return ResourceManager.GetString("WorkspaceParams_Width", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 单位类型 的本地化字符串。
        /// </summary>
        public static string General_UnitType {
            get {
                return ResourceManager.GetString("General_UnitType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 公制(mm) 的本地化字符串。
        /// </summary>
        public static string General_Unit_MM {
            get {
                return ResourceManager.GetString("General_Unit_MM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 英制(in) 的本地化字符串。
        /// </summary>
        public static string General_Unit_Inch {
            get {
                return ResourceManager.GetString("General_Unit_Inch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 水平 的本地化字符串。
        /// </summary>
        public static string General_HorizontalPasteOffset {
            get {
                return ResourceManager.GetString("General_HorizontalPasteOffset", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 垂直 的本地化字符串。
        /// </summary>
        public static string General_VerticalPasteOffset {
            get {
                return ResourceManager.GetString("General_VerticalPasteOffset", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 粘贴偏移 的本地化字符串。
        /// </summary>
        public static string General_PasteOffsetTooltip {
            get {
                return ResourceManager.GetString("General_PasteOffsetTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 网格 的本地化字符串。
        /// </summary>
        public static string General_GridGroup {
            get {
                return ResourceManager.GetString("General_GridGroup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 显示网格 的本地化字符串。
        /// </summary>
        public static string General_ShowGrid {
            get {
                return ResourceManager.GetString("General_ShowGrid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 大小 的本地化字符串。
        /// </summary>
        public static string General_GridSpacing {
            get {
                return ResourceManager.GetString("General_GridSpacing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 自动缩放 的本地化字符串。
        /// </summary>
        public static string General_AutoScaleGrid {
            get {
                return ResourceManager.GetString("General_AutoScaleGrid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 根据视图缩放自动调整网格大小。 的本地化字符串。
        /// </summary>
        public static string General_AutoScaleGridTooltip {
            get {
                return ResourceManager.GetString("General_AutoScaleGridTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 设备&amp;输入接口 的本地化字符串。
        /// </summary>
        public static string General_InputIoMask {
            get {
                return ResourceManager.GetString("General_InputIoMask", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 配置各厂商输入IO板卡（LightBurn、EZCAD等）可用接口 的本地化字符串。
        /// </summary>
        public static string General_InputIoMaskTooltip {
            get {
                return ResourceManager.GetString("General_InputIoMaskTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 打标机&amp;输出接口 的本地化字符串。
        /// </summary>
        public static string General_OutputIoMask {
            get {
                return ResourceManager.GetString("General_OutputIoMask", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 配置各厂商输出IO板卡（LightBurn、EZCAD等）可用接口 的本地化字符串。
        /// </summary>
        public static string General_OutputIoMaskTooltip {
            get {
                return ResourceManager.GetString("General_OutputIoMaskTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 启用标刻互斥锁 的本地化字符串。
        /// </summary>
        public static string General_EnableMarkMutex {
            get {
                return ResourceManager.GetString("General_EnableMarkMutex", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 启动外部程序 的本地化字符串。
        /// </summary>
        public static string General_StartProgram {
            get {
                return ResourceManager.GetString("General_StartProgram", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 关闭外部程序 的本地化字符串。
        /// </summary>
        public static string General_CloseProgram {
            get {
                return ResourceManager.GetString("General_CloseProgram", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 英制(in) 的本地化字符串。
        /// </summary>
        public static string General_Inch {
            get {
                return ResourceManager.GetString("General_Inch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 背景 的本地化字符串。
        /// </summary>
        public static string Color_Background {
            get {
                return ResourceManager.GetString("Color_Background", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 工作区 的本地化字符串。
        /// </summary>
        public static string Color_Workspace {
            get {
                return ResourceManager.GetString("Color_Workspace", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 +X轴 的本地化字符串。
        /// </summary>
        public static string Color_XAxis {
            get {
                return ResourceManager.GetString("Color_XAxis", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 +Y轴 的本地化字符串。
        /// </summary>
        public static string Color_YAxis {
            get {
                return ResourceManager.GetString("Color_YAxis", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 辅助线 的本地化字符串。
        /// </summary>
        public static string Color_Auxiliary {
            get {
                return ResourceManager.GetString("Color_Auxiliary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 网格 的本地化字符串。
        /// </summary>
        public static string Color_Grid {
            get {
                return ResourceManager.GetString("Color_Grid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 双击指定颜色进行修改 的本地化字符串。
        /// </summary>
        public static string Color_DoubleClickHint {
            get {
                return ResourceManager.GetString("Color_DoubleClickHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 文件 的本地化字符串。
        /// </summary>
        public static string Ribbon_File {
            get {
                return ResourceManager.GetString("Ribbon_File", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 系统设置 的本地化字符串。
        /// </summary>
        public static string Ribbon_FileMenu_Settings {
            get {
                return ResourceManager.GetString("Ribbon_FileMenu_Settings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 首选项 的本地化字符串。
        /// </summary>
        public static string Ribbon_FileMenu_Options {
            get {
                return ResourceManager.GetString("Ribbon_FileMenu_Options", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 系统参数 的本地化字符串。
        /// </summary>
        public static string Ribbon_FileMenu_SystemParameters {
            get {
                return ResourceManager.GetString("Ribbon_FileMenu_SystemParameters", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 交换 的本地化字符串。
        /// </summary>
        public static string Ribbon_FileMenu_Exchange {
            get {
                return ResourceManager.GetString("Ribbon_FileMenu_Exchange", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 最近打开的文件 的本地化字符串。
        /// </summary>
        public static string Ribbon_FileMenu_RecentFiles {
            get {
                return ResourceManager.GetString("Ribbon_FileMenu_RecentFiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 新建 的本地化字符串。
        /// </summary>
        public static string Ribbon_NewOption {
            get {
                return ResourceManager.GetString("Ribbon_NewOption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 编辑 的本地化字符串。
        /// </summary>
        public static string Ribbon_Tab_Edit {
            get {
                return ResourceManager.GetString("Ribbon_Tab_Edit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 绘图 的本地化字符串。
        /// </summary>
        public static string Ribbon_Tab_Draw {
            get {
                return ResourceManager.GetString("Ribbon_Tab_Draw", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 工具箱 的本地化字符串。
        /// </summary>
        public static string Ribbon_Tab_Toolbox {
            get {
                return ResourceManager.GetString("Ribbon_Tab_Toolbox", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 视图 的本地化字符串。
        /// </summary>
        public static string Ribbon_Tab_View {
            get {
                return ResourceManager.GetString("Ribbon_Tab_View", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 窗口 的本地化字符串。
        /// </summary>
        public static string Ribbon_Tab_Window {
            get {
                return ResourceManager.GetString("Ribbon_Tab_Window", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 平面 的本地化字符串。
        /// </summary>
        public static string Ribbon_Tab_Sketch {
            get {
                return ResourceManager.GetString("Ribbon_Tab_Sketch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 历史 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_Undo {
            get {
                return ResourceManager.GetString("Ribbon_Group_Undo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 编辑 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_Edit {
            get {
                return ResourceManager.GetString("Ribbon_Group_Edit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 选择 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_Selection {
            get {
                return ResourceManager.GetString("Ribbon_Group_Selection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 框选模式 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_RubberbandMode {
            get {
                return ResourceManager.GetString("Ribbon_Group_RubberbandMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 捕捉&吸附 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_Snapping {
            get {
                return ResourceManager.GetString("Ribbon_Group_Snapping", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 工作平面 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_WorkingPlane {
            get {
                return ResourceManager.GetString("Ribbon_Group_WorkingPlane", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 设置 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_WorkingPlane_Set {
            get {
                return ResourceManager.GetString("Ribbon_Group_WorkingPlane_Set", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 默认平面 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_DefaultPlane {
            get {
                return ResourceManager.GetString("Ribbon_Group_DefaultPlane", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 网格 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_Grid {
            get {
                return ResourceManager.GetString("Ribbon_Group_Grid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 网格样式 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_GridStyle {
            get {
                return ResourceManager.GetString("Ribbon_Group_GridStyle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 移动 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_MoveEntity {
            get {
                return ResourceManager.GetString("Ribbon_Group_MoveEntity", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 枢纽 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_Pivot {
            get {
                return ResourceManager.GetString("Ribbon_Group_Pivot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 选项 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_Options {
            get {
                return ResourceManager.GetString("Ribbon_Group_Options", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 图层 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_Layer {
            get {
                return ResourceManager.GetString("Ribbon_Group_Layer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 图层编辑器 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_LayerEditor {
            get {
                return ResourceManager.GetString("Ribbon_Group_LayerEditor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 图层可见性 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_LayerVisuals {
            get {
                return ResourceManager.GetString("Ribbon_Group_LayerVisuals", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 创建 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_Create {
            get {
                return ResourceManager.GetString("Ribbon_Group_Create", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 平面和对齐 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_SketchPlaneAlign {
            get {
                return ResourceManager.GetString("Ribbon_Group_SketchPlaneAlign", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 转换 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_Convert {
            get {
                return ResourceManager.GetString("Ribbon_Group_Convert", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 激光应用程序 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_LaserApp {
            get {
                return ResourceManager.GetString("Ribbon_Group_LaserApp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 模板 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_Template {
            get {
                return ResourceManager.GetString("Ribbon_Group_Template", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 绘图 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_Drawing {
            get {
                return ResourceManager.GetString("Ribbon_Group_Drawing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 工作流 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_Workflow {
            get {
                return ResourceManager.GetString("Ribbon_Group_Workflow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 导入图像 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_ImportImage {
            get {
                return ResourceManager.GetString("Ribbon_Group_ImportImage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 视图 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_View {
            get {
                return ResourceManager.GetString("Ribbon_Group_View", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 缩放 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_Zoom {
            get {
                return ResourceManager.GetString("Ribbon_Group_Zoom", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 显示 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_Display {
            get {
                return ResourceManager.GetString("Ribbon_Group_Display", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 渲染方式 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_RenderMode {
            get {
                return ResourceManager.GetString("Ribbon_Group_RenderMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 面板 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_Panels {
            get {
                return ResourceManager.GetString("Ribbon_Group_Panels", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 布局 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_Layout {
            get {
                return ResourceManager.GetString("Ribbon_Group_Layout", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 窗口 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_Window {
            get {
                return ResourceManager.GetString("Ribbon_Group_Window", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 线段 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_CreateSegment {
            get {
                return ResourceManager.GetString("Ribbon_Group_CreateSegment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 几何约束 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_CreateConstraint {
            get {
                return ResourceManager.GetString("Ribbon_Group_CreateConstraint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 工具 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_Tools {
            get {
                return ResourceManager.GetString("Ribbon_Group_Tools", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 线段类型 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_ConvertSegment {
            get {
                return ResourceManager.GetString("Ribbon_Group_ConvertSegment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 导入/导出 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_Exchange {
            get {
                return ResourceManager.GetString("Ribbon_Group_Exchange", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 导出 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_Export {
            get {
                return ResourceManager.GetString("Ribbon_Group_Export", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 导入 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_Import {
            get {
                return ResourceManager.GetString("Ribbon_Group_Import", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 文字 的本地化字符串。
        /// </summary>
        public static string Ribbon_Group_Text {
            get {
                return ResourceManager.GetString("Ribbon_Group_Text", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 退出 的本地化字符串。
        /// </summary>
        public static string Cmd_App_Exit_Header {
            get {
                return ResourceManager.GetString("Cmd_App_Exit_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 重启程序 的本地化字符串。
        /// </summary>
        public static string Cmd_App_Restart_Header {
            get {
                return ResourceManager.GetString("Cmd_App_Restart_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 重新启动应用程序 的本地化字符串。
        /// </summary>
        public static string Cmd_App_Restart_Description {
            get {
                return ResourceManager.GetString("Cmd_App_Restart_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 新建 的本地化字符串。
        /// </summary>
        public static string Cmd_App_New_Header {
            get {
                return ResourceManager.GetString("Cmd_App_New_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 创建新工作空间或模板 的本地化字符串。
        /// </summary>
        public static string Cmd_App_New_Description {
            get {
                return ResourceManager.GetString("Cmd_App_New_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 打开... 的本地化字符串。
        /// </summary>
        public static string Cmd_App_Open_Header {
            get {
                return ResourceManager.GetString("Cmd_App_Open_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 打开现有的工作空间、模板或 CFG 工程文件 的本地化字符串。
        /// </summary>
        public static string Cmd_App_Open_Description {
            get {
                return ResourceManager.GetString("Cmd_App_Open_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 在新的 MDI 窗口中打开工作空间 的本地化字符串。
        /// </summary>
        public static string Cmd_App_NewWorkspace_Header {
            get {
                return ResourceManager.GetString("Cmd_App_NewWorkspace_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 在新的 MDI 窗口中打开工作空间 的本地化字符串。
        /// </summary>
        public static string Cmd_App_NewWorkspace_Description {
            get {
                return ResourceManager.GetString("Cmd_App_NewWorkspace_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 关于 的本地化字符串。
        /// </summary>
        public static string Cmd_App_About_Header {
            get {
                return ResourceManager.GetString("Cmd_App_About_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 查看应用程序信息 的本地化字符串。
        /// </summary>
        public static string Cmd_App_About_Description {
            get {
                return ResourceManager.GetString("Cmd_App_About_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 图层编辑器 的本地化字符串。
        /// </summary>
        public static string Cmd_App_LayerEditor_Header {
            get {
                return ResourceManager.GetString("Cmd_App_LayerEditor_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 切换图层编辑器可见性。 的本地化字符串。
        /// </summary>
        public static string Cmd_App_LayerEditor_Description {
            get {
                return ResourceManager.GetString("Cmd_App_LayerEditor_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 形状检查器 的本地化字符串。
        /// </summary>
        public static string Cmd_App_ShapeInspector_Header {
            get {
                return ResourceManager.GetString("Cmd_App_ShapeInspector_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 切换形状检查器可见性 的本地化字符串。
        /// </summary>
        public static string Cmd_App_ShapeInspector_Description {
            get {
                return ResourceManager.GetString("Cmd_App_ShapeInspector_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 文档资源管理器 的本地化字符串。
        /// </summary>
        public static string Cmd_App_DocumentBrowser_Header {
            get {
                return ResourceManager.GetString("Cmd_App_DocumentBrowser_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 切换文档浏览器可见性 的本地化字符串。
        /// </summary>
        public static string Cmd_App_DocumentBrowser_Description {
            get {
                return ResourceManager.GetString("Cmd_App_DocumentBrowser_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 属性面板 的本地化字符串。
        /// </summary>
        public static string Cmd_App_PropertyPanel_Header {
            get {
                return ResourceManager.GetString("Cmd_App_PropertyPanel_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 切换属性面板可见性。 的本地化字符串。
        /// </summary>
        public static string Cmd_App_PropertyPanel_Description {
            get {
                return ResourceManager.GetString("Cmd_App_PropertyPanel_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 属性面板 的本地化字符串。
        /// </summary>
        public static string Cmd_App_TogglePropertyPanel_Header {
            get {
                return ResourceManager.GetString("Cmd_App_TogglePropertyPanel_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 切换属性面板可见性。 的本地化字符串。
        /// </summary>
        public static string Cmd_App_TogglePropertyPanel_Description {
            get {
                return ResourceManager.GetString("Cmd_App_TogglePropertyPanel_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 校对工具栏 的本地化字符串。
        /// </summary>
        public static string Cmd_App_ProofingToolbar_Header {
            get {
                return ResourceManager.GetString("Cmd_App_ProofingToolbar_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 切换校对工具栏可见性。 的本地化字符串。
        /// </summary>
        public static string Cmd_App_ProofingToolbar_Description {
            get {
                return ResourceManager.GetString("Cmd_App_ProofingToolbar_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 标准工具栏 的本地化字符串。
        /// </summary>
        public static string Cmd_App_StandardToolbar_Header {
            get {
                return ResourceManager.GetString("Cmd_App_StandardToolbar_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 切换标准工具栏可见性。 的本地化字符串。
        /// </summary>
        public static string Cmd_App_StandardToolbar_Description {
            get {
                return ResourceManager.GetString("Cmd_App_StandardToolbar_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 测量工具栏 的本地化字符串。
        /// </summary>
        public static string Cmd_App_InspectionToolbar_Header {
            get {
                return ResourceManager.GetString("Cmd_App_InspectionToolbar_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 切换检查工具栏可见性。 的本地化字符串。
        /// </summary>
        public static string Cmd_App_InspectionToolbar_Description {
            get {
                return ResourceManager.GetString("Cmd_App_InspectionToolbar_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 变换工具栏 的本地化字符串。
        /// </summary>
        public static string Cmd_App_TransformToolbar_Header {
            get {
                return ResourceManager.GetString("Cmd_App_TransformToolbar_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 切换变换工具栏可见性。 的本地化字符串。
        /// </summary>
        public static string Cmd_App_TransformToolbar_Description {
            get {
                return ResourceManager.GetString("Cmd_App_TransformToolbar_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 图层工具栏 的本地化字符串。
        /// </summary>
        public static string Cmd_App_LayerToolbar_Header {
            get {
                return ResourceManager.GetString("Cmd_App_LayerToolbar_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 切换图层工具栏可见性。 的本地化字符串。
        /// </summary>
        public static string Cmd_App_LayerToolbar_Description {
            get {
                return ResourceManager.GetString("Cmd_App_LayerToolbar_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 矢量工具栏 的本地化字符串。
        /// </summary>
        public static string Cmd_App_VectorToolbox_Header {
            get {
                return ResourceManager.GetString("Cmd_App_VectorToolbox_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 切换图形编辑器可见性。 的本地化字符串。
        /// </summary>
        public static string Cmd_App_VectorToolbox_Description {
            get {
                return ResourceManager.GetString("Cmd_App_VectorToolbox_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 绘图工具栏 的本地化字符串。
        /// </summary>
        public static string Cmd_App_DrawingToolbar_Header {
            get {
                return ResourceManager.GetString("Cmd_App_DrawingToolbar_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 切换绘图工具栏可见性。 的本地化字符串。
        /// </summary>
        public static string Cmd_App_DrawingToolbar_Description {
            get {
                return ResourceManager.GetString("Cmd_App_DrawingToolbar_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 雕刻工具栏 的本地化字符串。
        /// </summary>
        public static string Cmd_App_EngravingToolbar_Header {
            get {
                return ResourceManager.GetString("Cmd_App_EngravingToolbar_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 切换雕刻工具栏可见性。 的本地化字符串。
        /// </summary>
        public static string Cmd_App_EngravingToolbar_Description {
            get {
                return ResourceManager.GetString("Cmd_App_EngravingToolbar_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 曲线工具栏 的本地化字符串。
        /// </summary>
        public static string Cmd_App_CurveToolbar_Header {
            get {
                return ResourceManager.GetString("Cmd_App_CurveToolbar_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 切换曲线工具栏可见性。 的本地化字符串。
        /// </summary>
        public static string Cmd_App_CurveToolbar_Description {
            get {
                return ResourceManager.GetString("Cmd_App_CurveToolbar_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 文本属性工具栏 的本地化字符串。
        /// </summary>
        public static string Cmd_App_TextPropertyToolbar_Header {
            get {
                return ResourceManager.GetString("Cmd_App_TextPropertyToolbar_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 切换文本属性工具栏可见性。 的本地化字符串。
        /// </summary>
        public static string Cmd_App_TextPropertyToolbar_Description {
            get {
                return ResourceManager.GetString("Cmd_App_TextPropertyToolbar_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 页面属性工具栏 的本地化字符串。
        /// </summary>
        public static string Cmd_App_PagePropertyToolbar_Header {
            get {
                return ResourceManager.GetString("Cmd_App_PagePropertyToolbar_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 切换页面属性工具栏可见性。 的本地化字符串。
        /// </summary>
        public static string Cmd_App_PagePropertyToolbar_Description {
            get {
                return ResourceManager.GetString("Cmd_App_PagePropertyToolbar_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 尺寸工具栏 的本地化字符串。
        /// </summary>
        public static string Cmd_App_DimensionToolbar_Header {
            get {
                return ResourceManager.GetString("Cmd_App_DimensionToolbar_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 切换尺寸工具栏可见性。 的本地化字符串。
        /// </summary>
        public static string Cmd_App_DimensionToolbar_Description {
            get {
                return ResourceManager.GetString("Cmd_App_DimensionToolbar_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 重置窗口布局 的本地化字符串。
        /// </summary>
        public static string Cmd_App_ResetWindowLayout_Header {
            get {
                return ResourceManager.GetString("Cmd_App_ResetWindowLayout_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 将当前窗口布局重置为原始状态。 的本地化字符串。
        /// </summary>
        public static string Cmd_App_ResetWindowLayout_Description {
            get {
                return ResourceManager.GetString("Cmd_App_ResetWindowLayout_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 窗口布局 的本地化字符串。
        /// </summary>
        public static string Cmd_App_WorkspaceLayouts_Header {
            get {
                return ResourceManager.GetString("Cmd_App_WorkspaceLayouts_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 选项卡式组 的本地化字符串。
        /// </summary>
        public static string Cmd_App_WorkspaceLayoutTabs_Header {
            get {
                return ResourceManager.GetString("Cmd_App_WorkspaceLayoutTabs_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 显示选项卡式组中的所有文档。 的本地化字符串。
        /// </summary>
        public static string Cmd_App_WorkspaceLayoutTabs_Description {
            get {
                return ResourceManager.GetString("Cmd_App_WorkspaceLayoutTabs_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 平铺组 的本地化字符串。
        /// </summary>
        public static string Cmd_App_TileWindows_Header {
            get {
                return ResourceManager.GetString("Cmd_App_TileWindows_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 同时显示组中的所有文档。 的本地化字符串。
        /// </summary>
        public static string Cmd_App_TileWindows_Description {
            get {
                return ResourceManager.GetString("Cmd_App_TileWindows_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 堆叠组 的本地化字符串。
        /// </summary>
        public static string Cmd_App_WorkspaceLayoutStacked_Header {
            get {
                return ResourceManager.GetString("Cmd_App_WorkspaceLayoutStacked_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 同时查看所有打开的文档且所有文档都完全可见。 的本地化字符串。
        /// </summary>
        public static string Cmd_App_WorkspaceLayoutStacked_Description {
            get {
                return ResourceManager.GetString("Cmd_App_WorkspaceLayoutStacked_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 并排组隐藏的选项卡 的本地化字符串。
        /// </summary>
        public static string Cmd_App_WorkspaceLayoutFocusAndStack_Header {
            get {
                return ResourceManager.GetString("Cmd_App_WorkspaceLayoutFocusAndStack_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 查看数量大于 4 个的文档。 的本地化字符串。
        /// </summary>
        public static string Cmd_App_WorkspaceLayoutFocusAndStack_Description {
            get {
                return ResourceManager.GetString("Cmd_App_WorkspaceLayoutFocusAndStack_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 四重组 的本地化字符串。
        /// </summary>
        public static string Cmd_App_WorkspaceLayoutQuad_Header {
            get {
                return ResourceManager.GetString("Cmd_App_WorkspaceLayoutQuad_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 查看数量为 4 个或更少的文档。 的本地化字符串。
        /// </summary>
        public static string Cmd_App_WorkspaceLayoutQuad_Description {
            get {
                return ResourceManager.GetString("Cmd_App_WorkspaceLayoutQuad_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 自动组/选项卡 的本地化字符串。
        /// </summary>
        public static string Cmd_App_WorkspaceLayoutAuto_Header {
            get {
                return ResourceManager.GetString("Cmd_App_WorkspaceLayoutAuto_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 根据打开文档的数量查看选项卡式或平铺式布局。 的本地化字符串。
        /// </summary>
        public static string Cmd_App_WorkspaceLayoutAuto_Description {
            get {
                return ResourceManager.GetString("Cmd_App_WorkspaceLayoutAuto_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 快捷键速查表 的本地化字符串。
        /// </summary>
        public static string Cmd_App_ShortcutCheatSheet_Header {
            get {
                return ResourceManager.GetString("Cmd_App_ShortcutCheatSheet_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 查看可用快捷键的完整列表。 的本地化字符串。
        /// </summary>
        public static string Cmd_App_ShortcutCheatSheet_Description {
            get {
                return ResourceManager.GetString("Cmd_App_ShortcutCheatSheet_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 首选项 的本地化字符串。
        /// </summary>
        public static string Cmd_App_Preferences_Header {
            get {
                return ResourceManager.GetString("Cmd_App_Preferences_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 编辑全局应用程序选项 的本地化字符串。
        /// </summary>
        public static string Cmd_App_Preferences_Description {
            get {
                return ResourceManager.GetString("Cmd_App_Preferences_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 停止工具 的本地化字符串。
        /// </summary>
        public static string Cmd_Ws_StopTool_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_StopTool_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 停止 move/rotate 工具。 的本地化字符串。
        /// </summary>
        public static string Cmd_Ws_StopTool_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_StopTool_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 对齐 的本地化字符串。
        /// </summary>
        public static string Cmd_Ws_Align_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_Align_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 Align objects 的本地化字符串。
        /// </summary>
        public static string Cmd_Ws_Align_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_Align_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查找类似 分布 的本地化字符串。
        /// </summary>
        public static string Cmd_Ws_Distribute_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_Distribute_Header", resourceCulture);
            }
        }
    }
}
