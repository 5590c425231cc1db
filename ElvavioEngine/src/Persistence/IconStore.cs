/*
 * Keeps a SQLite icon library on disk and serves it through the IIconProvider members.
 * Constructing an IconStore creates the folder, the Icons and Meta tables and any missing columns,
 * then seeds: SeedBuiltinIcons refreshes the built-in shape and SVG icons in one transaction and,
 * after committing it, hands the same connection to SeedMaterialIcons, which reindexes and prunes
 * existing Material rows and bulk-inserts icons read from an embedded JSON resource. A Meta row
 * records the Material seed version, so the bulk insert is skipped once it has been marked for the
 * current version. The query, lookup and upsert methods each open their own short-lived connection
 * and share only the database file and one fixed column order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Elvavio.Engine.Document;

namespace Elvavio.Engine.Persistence;

/// <summary>
/// 本地图标库：存放图标元数据（SVG 或 图片 BLOB）。
/// 数据库路径由 AppPaths.IconDbPath 提供；预置图标与 Material 图标在建库时播种。
/// </summary>
public sealed class IconStore : IIconProvider
{
    /// <summary>
    /// Key of the Meta row that records the Material seed version; SeedMaterialIcons skips its bulk
    /// insert only while that row holds exactly MaterialSeedVersion.
    /// </summary>
    private const string MaterialSeedVersionKey = "material_seed_version";
    /// <summary>
    /// Compared ordinally with the stored Meta value, so changing this string makes the next start
    /// run the Material insert again; that insert uses INSERT OR IGNORE, so rows that already exist
    /// are kept as they are.
    /// </summary>
    private const string MaterialSeedVersion = "1.0";
    /// <summary>Material 内置库图标的来源标识（与「通用」区分，单独 Source 便于清理）。</summary>
    private const string MaterialIconSource = "material";
    /// <summary>通用图标库的来源标识。</summary>
    public const string SourceCommon = "common";
    /// <summary>「常用」类别名（对外公开，供工具栏类别下拉的「仅当前库 → 常用」判定使用）。</summary>
    public const string CommonCategoryName = "常用";
    /// <summary>无类别图标的兜底类别名。</summary>
    private const string FallbackIconCategory = "其他";
    /// <summary>
    /// Only used as the initial capacity of the list built from the seed resource; the actual
    /// number of rows seeded is however many valid entries the JSON holds.
    /// </summary>
    private const int MaterialIconCount = 2103;
    /// <summary>
    /// A stored category equal to this has no comma, so ReindexMaterialKeywords both counts it in
    /// its trigger check and overwrites it with the seed category.
    /// </summary>
    private const string LegacyMaterialIconCategory = "Material";
    /// <summary>
    /// Manifest resource name looked up in this assembly; if no resource has this exact name,
    /// LoadMaterialIconSeed returns null and the Material seeding quietly does nothing.
    /// </summary>
    private const string MaterialSeedResource = "Elvavio.Engine.Persistence.material_icons.seed.json";

    /// <summary>
    /// The tokens lightColor, currentColor, shadeColor and edgeColor are written unchanged into
    /// SvgData; this class does no substitution of them. The inner group is scaled by 0.1, so the
    /// 1000-unit artwork fits the 100-unit viewBox: the ball circle at (500,480) with radius 420
    /// ends up at (50,48) with radius 42.
    /// </summary>
    private const string RedGlossBallSvg = """
        <svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 100 100">
        <g transform="scale(0.1)"><!-- 定义滤镜和渐变 -->
          <defs>
            <!-- 球体主体径向渐变：用占位符，主体色由 FillColor 派生（可换色） -->
            <radialGradient id="ballGrad" cx="35%" cy="30%" r="85%" fx="30%" fy="25%">
              <stop offset="0%" stop-color="lightColor" />
              <stop offset="45%" stop-color="currentColor" />
              <stop offset="85%" stop-color="shadeColor" />
              <stop offset="100%" stop-color="edgeColor" />
            </radialGradient>
            <!-- 顶部高光渐变：半透明白色模拟玻璃/果冻质感反光（中性色，不随主体色变） -->
            <radialGradient id="highlightGrad" cx="50%" cy="30%" r="70%">
              <stop offset="0%" stop-color="#ffffff" stop-opacity="0.7" />
              <stop offset="100%" stop-color="#ffffff" stop-opacity="0" />
            </radialGradient>
            <!-- 投影高斯模糊滤镜：还原右下角柔和阴影效果（黑色，中性色） -->
            <filter id="shadowFilter" x="-20%" y="-20%" width="140%" height="140%">
              <feGaussianBlur in="SourceAlpha" stdDeviation="35" />
              <feOffset dx="15" dy="25" result="offsetblur" />
              <feComponentTransfer>
                <feFuncA type="linear" slope="0.4" />
              </feComponentTransfer>
              <feMerge>
                <feMergeNode />
                <feMergeNode in="SourceGraphic" />
              </feMerge>
            </filter>
          </defs>
          <!-- 球体主体 -->
          <circle cx="500" cy="480" r="420" fill="url(#ballGrad)" filter="url(#shadowFilter)" />
          <!-- 顶部光泽高光 -->
          <ellipse cx="420" cy="280" rx="280" ry="160" fill="url(#highlightGrad)" />
        </g>
        </svg>
        """;

    /// <summary>
    /// The group scale 0.1953125 equals 100/512, so artwork drawn in 512 units fills the 100-unit
    /// viewBox; the outer ring of radius 224 around (256,234) lands at radius about 43.75 around
    /// (50,45.7). Color tokens are stored verbatim like in the red ball.
    /// </summary>
    private const string BlueGlossButtonSvg = """
        <svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 100 100" role="img" aria-label="蓝色光泽圆球按钮图标">
        <g transform="scale(0.1953125)"><title>蓝色光泽圆球按钮图标</title>
          <desc>融合高光球体、深色描边轮廓与外围白色光环的拟物化按钮图标，纯矢量，可任意缩放。</desc>

          <defs>
            <!-- 球体主体径向渐变：用占位符，主体色由 FillColor 派生（可换色） -->
            <radialGradient id="ballGradient" gradientUnits="userSpaceOnUse" cx="218" cy="110" r="332">
              <stop offset="0%"   stop-color="#ffffff"/>
              <stop offset="12%"  stop-color="lightColor"/>
              <stop offset="40%"  stop-color="currentColor"/>
              <stop offset="70%"  stop-color="shadeColor"/>
              <stop offset="100%" stop-color="edgeColor"/>
            </radialGradient>

            <!-- 顶部大面积柔光（白色，中性色） -->
            <radialGradient id="glossGradient" gradientUnits="userSpaceOnUse" cx="248" cy="128" r="172">
              <stop offset="0%"   stop-color="#ffffff" stop-opacity="0.85"/>
              <stop offset="45%"  stop-color="#ffffff" stop-opacity="0.36"/>
              <stop offset="100%" stop-color="#ffffff" stop-opacity="0"/>
            </radialGradient>

            <!-- 底部内侧反光（随主体色变浅，用 lightColor） -->
            <radialGradient id="bottomGlow" gradientUnits="userSpaceOnUse" cx="256" cy="380" r="132">
              <stop offset="0%"   stop-color="lightColor" stop-opacity="0.70"/>
              <stop offset="100%" stop-color="lightColor" stop-opacity="0"/>
            </radialGradient>

            <!-- 外围白色光环（中性色，不随主体色变） -->
            <radialGradient id="ringGradient" gradientUnits="userSpaceOnUse" cx="256" cy="188" r="292">
              <stop offset="0%"   stop-color="#ffffff"/>
              <stop offset="72%"  stop-color="#ffffff"/>
              <stop offset="100%" stop-color="#eeeeee"/>
            </radialGradient>

            <!-- 柔化（用于高光与投影） -->
            <filter id="softBlur" x="-60%" y="-60%" width="220%" height="220%">
              <feGaussianBlur stdDeviation="9"/>
            </filter>
            <filter id="shadowBlur" x="-40%" y="-40%" width="180%" height="180%">
              <feGaussianBlur stdDeviation="12"/>
            </filter>

            <clipPath id="ballClip">
              <circle cx="256" cy="234" r="192"/>
            </clipPath>
          </defs>

          <!-- 1. 光环投影（用 edgeColor 最深档 + 半透明） -->
          <circle cx="256" cy="244" r="224" fill="edgeColor" opacity="0.30" filter="url(#shadowBlur)"/>

          <!-- 2. 外围白色光环 -->
          <circle cx="256" cy="234" r="224" fill="url(#ringGradient)"/>
          <circle cx="256" cy="234" r="224" fill="none" stroke="#dedede" stroke-width="1.6"/>

          <!-- 3. 球体主体 + 深色描边轮廓（描边用 edgeColor） -->
          <circle cx="256" cy="234" r="192" fill="url(#ballGradient)" stroke="edgeColor" stroke-width="9"/>

          <!-- 4. 球面光泽层（裁剪在球体内） -->
          <g clip-path="url(#ballClip)">
            <ellipse cx="248" cy="118" rx="152" ry="84" fill="url(#glossGradient)"/>
            <ellipse cx="202" cy="82" rx="52" ry="28" fill="#ffffff" opacity="0.72" filter="url(#softBlur)"/>
            <ellipse cx="256" cy="380" rx="115" ry="45" fill="url(#bottomGlow)"/>
          </g>
        </g>
        </svg>
        """;

    /// <summary>
    /// Uses the same 100/512 scale as the blue button; the white sticker outline is drawn first and
    /// the gradient star on top, so the sticker shows only as the rim around the star.
    /// </summary>
    private const string RedStarSvg = """
        <svg viewBox="0 0 100 100" xmlns="http://www.w3.org/2000/svg">
        <g transform="scale(0.1953125)"><defs>
            <!-- 贴纸阴影效果（黑色，中性色，不随主体色变） -->
            <filter id="stickerShadow" x="-20%" y="-20%" width="140%" height="140%">
              <feDropShadow dx="3" dy="5" stdDeviation="6" flood-color="#000000" flood-opacity="0.18"/>
            </filter>
            <!-- 五角星径向渐变：用占位符，主体色由 FillColor 派生（可换色） -->
            <radialGradient id="redStarGradient" cx="240" cy="230" r="180" gradientUnits="userSpaceOnUse">
              <stop offset="0%" stop-color="lightColor"/>  <!-- 中心高光（浅一档） -->
              <stop offset="30%" stop-color="currentColor"/> <!-- 主体正色 -->
              <stop offset="72%" stop-color="shadeColor"/>  <!-- 背光深一档 -->
              <stop offset="100%" stop-color="edgeColor"/>  <!-- 边缘最深一档 -->
            </radialGradient>
          </defs>

          <!-- 白色贴纸外轮廓，带圆角和阴影 -->
          <path d="M 251.06 91.21
                   Q 256 76 260.94 91.21
                   L 293.32 190.88
                   Q 296.41 200.38 306.41 200.38
                   L 411.19 200.38
                   Q 427.19 200.38 414.25 209.78
                   L 329.47 271.38
                   Q 321.39 277.25 324.48 286.76
                   L 356.86 386.42
                   Q 361.80 401.62 348.86 392.22
                   L 264.08 330.62
                   Q 256 324.75 247.90 330.63
                   L 163.14 392.22
                   Q 150.20 401.62 155.14 386.41
                   L 187.52 286.74
                   Q 190.61 277.25 182.51 271.37
                   L 97.75 209.78
                   Q 84.81 200.38 100.81 200.38
                   L 205.59 200.38
                   Q 215.59 200.38 218.68 190.87
                   L 251.06 91.21
                   Z" 
                fill="#ffffff" filter="url(#stickerShadow)"/>

          <!-- 五角星主体，完全圆角丝滑线条，带渐变；描边用 edgeColor 最深档 -->
          <path d="M 251.55 107.69
                   Q 256 94 260.45 107.69
                   L 289.59 197.39
                   Q 292.37 205.94 301.37 205.94
                   L 395.67 205.94
                   Q 410.07 205.94 398.43 214.40
                   L 322.12 269.84
                   Q 314.85 275.13 317.63 283.68
                   L 346.77 373.38
                   Q 351.22 387.06 339.57 378.60
                   L 263.27 323.16
                   Q 256 317.88 248.71 323.17
                   L 172.43 378.60
                   Q 160.78 387.06 165.23 373.37
                   L 194.37 283.67
                   Q 197.15 275.13 189.86 269.83
                   L 113.57 214.40
                   Q 101.93 205.94 116.33 205.94
                   L 210.63 205.94
                   Q 219.63 205.94 222.41 197.38
                   L 251.55 107.69
                   Z" 
                fill="url(#redStarGradient)" stroke="edgeColor" stroke-width="1" stroke-linejoin="round"/>
        </g>
        </svg>
        """;

    /// <summary>
    /// Every construction opens the database, checks the schema and runs both seeding passes, so
    /// creating an IconStore costs real I/O and may write to the file.
    /// </summary>
    public IconStore()
    {
        EnsureCreated();
    }

    /// <summary>
    /// Both members answer IIconProvider; IsReadOnly false matches that SaveLocalImageIcon and
    /// UpsertIcon write to the library.
    /// </summary>
    public string DisplayName => "本地图标";
    public bool IsReadOnly => false;

    // ---- 建库与建表 ----

    private static string DbPath => AppPaths.IconDbPath;

    /// <summary>
    /// Built on each access from AppPaths.IconDbPath, so every method reaches whatever file that
    /// path names at call time.
    /// </summary>
    private string ConnectionString => $"Data Source={DbPath}";

    /// <summary>
    /// Order matters: the directory must exist before SQLite can create the file, the tables and
    /// added columns must exist before seeding, because the seed statements name SvgData,
    /// ViewBoxSize and TranslationRev.
    /// </summary>
    private void EnsureCreated()
    {
        var dir = Path.GetDirectoryName(DbPath);
        // A bare file name yields an empty directory, in which case nothing is created and the
        // file is opened relative to the working directory.
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using (var cmd = conn.CreateCommand())
        {
            // Id is the only key, so every seeding step and UpsertIcon dedupe by Id. The Fill
            // defaults 65,105,225,255 are the same blue the Material seed writes, and Source
            // defaults to builtin for rows inserted without one.
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS Icons (
                    Id         TEXT PRIMARY KEY,
                    Name       TEXT NOT NULL,
                    Category   TEXT NOT NULL,
                    Keywords   TEXT,
                    Kind       INTEGER NOT NULL DEFAULT 0,
                    ShapeKind  INTEGER,
                    SvgData    TEXT,
                    ViewBoxSize INTEGER NOT NULL DEFAULT 100,
                    TranslationRev INTEGER NOT NULL DEFAULT 0,
                    HasFill    INTEGER NOT NULL DEFAULT 1,
                    FillR      INTEGER NOT NULL DEFAULT 65,
                    FillG      INTEGER NOT NULL DEFAULT 105,
                    FillB      INTEGER NOT NULL DEFAULT 225,
                    FillA      INTEGER NOT NULL DEFAULT 255,
                    ImageData  BLOB,
                    ImageMime  TEXT,
                    Source     TEXT NOT NULL DEFAULT 'builtin',
                    CreatedAt  TEXT
                );
                """;
            cmd.ExecuteNonQuery();

            // Meta 表：持久化记录种子版本，已导入时跳过
            using (var metaCmd = conn.CreateCommand())
            {
                // Holds one key/value pair per setting; in this class only the Material seed
                // version key is read or written.
                metaCmd.CommandText = """
                    CREATE TABLE IF NOT EXISTS Meta (
                        Key   TEXT PRIMARY KEY,
                        Value TEXT NOT NULL
                    );
                    """;
                metaCmd.ExecuteNonQuery();
            }

            // 旧库文件：补齐缺失的 SvgData / ViewBoxSize / TranslationRev 列
            using (var colCmd = conn.CreateCommand())
            {
                // table_info returns one row per column with the column name at ordinal 1; the
                // names go into a case-insensitive set so a column spelled differently in an older
                // file still counts as present.
                colCmd.CommandText = "PRAGMA table_info(Icons);";
                var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var rdr = colCmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        cols.Add(rdr.GetString(1));
                    }
                }

                if (!cols.Contains("SvgData"))
                {
                    using var addCmd = conn.CreateCommand();
                    // SQLite only adds a NOT NULL column with a non-null default, which is why the
                    // two integer columns below carry DEFAULT 100 and DEFAULT 0; existing rows
                    // take those values.
                    addCmd.CommandText = "ALTER TABLE Icons ADD COLUMN SvgData TEXT;";
                    addCmd.ExecuteNonQuery();
                }

                if (!cols.Contains("ViewBoxSize"))
                {
                    using var addCmd = conn.CreateCommand();
                    addCmd.CommandText = "ALTER TABLE Icons ADD COLUMN ViewBoxSize INTEGER NOT NULL DEFAULT 100;";
                    addCmd.ExecuteNonQuery();
                }

                if (!cols.Contains("TranslationRev"))
                {
                    using var addCmd = conn.CreateCommand();
                    addCmd.CommandText = "ALTER TABLE Icons ADD COLUMN TranslationRev INTEGER NOT NULL DEFAULT 0;";
                    addCmd.ExecuteNonQuery();
                }
            }
        }

        // Runs on the same open connection after all schema steps, and also disposes nothing
        // itself; the connection is closed by the using declaration above when EnsureCreated
        // returns.
        SeedBuiltinIcons(conn);
    }

    /// <summary>
    /// 刷新预置图库：增补新预置图标、并把已有预置图标的 SvgData/底色 更新到当前代码，
    /// 保证 SVG 切换后库文件里的预置图标也是最新的。
    /// 用户新建的图标（builtin/common 之外的 Source）绝不触碰；每次打开几何按字符串比较一次，
    /// 若一切未变则 UPDATE 不命中，幂等无副作用。
    /// </summary>
    private static void SeedBuiltinIcons(SqliteConnection conn)
    {
        // An empty Icons table is treated as a brand-new library: the cleanup and migration steps
        // are skipped and the built-ins are only inserted. A library whose rows were all deleted
        // is treated the same way.
        bool firstSeed;
        using (var countCmd = conn.CreateCommand())
        {
            countCmd.CommandText = "SELECT COUNT(*) FROM Icons;";
            firstSeed = Convert.ToInt64(countCmd.ExecuteScalar()) == 0L;
        }

        // The list is filled by the local functions at the end of this method before any SQL runs,
        // so the transaction below only writes rows that were fully built in memory.
        var builtins = new List<IconInfo>();
        Add("10001", "圆形", "基础", "圆,circle", (int)ShapeKind.Ellipse, 65, 105, 225);
        Add("10002", "矩形", "基础", "矩形,方框,rectangle", (int)ShapeKind.Rectangle, 65, 105, 225);
        Add("10003", "圆角矩形", "基础", "圆角,rounded", (int)ShapeKind.RoundedRectangle, 65, 105, 225);
        Add("10004", "三角形", "基础", "三角,triangle", (int)ShapeKind.Triangle, 65, 105, 225);
        Add("10005", "五角星", "基础", "星,star", (int)ShapeKind.Star, 255, 193, 7);
        Add("10006", "菱形", "基础", "菱形,diamond", (int)ShapeKind.Diamond, 65, 105, 225);
        Add("10007", "六边形", "基础", "六边形,hexagon", (int)ShapeKind.Hexagon, 65, 105, 225);
        Add("10008", "五边形", "基础", "五边形,pentagon", (int)ShapeKind.Pentagon, 65, 105, 225);
        Add("10009", "圆环", "基础", "圆环,空心,donut", (int)ShapeKind.Donut, 65, 105, 225);
        Add("10010", "十字形", "基础", "十字,cross", (int)ShapeKind.Cross, 65, 105, 225);
        Add("10100", "右箭头", "箭头", "箭头,右,arrow,right", (int)ShapeKind.RightArrow, 65, 105, 225);
        Add("10101", "粗箭头", "箭头", "箭头,块,block", (int)ShapeKind.BlockArrow, 65, 105, 225);
        Add("10104", "双向箭头", "箭头", "双向,左右,double", (int)ShapeKind.DoubleArrow, 65, 105, 225);
        Add("10200", "心形", "符号", "心,爱心,heart", (int)ShapeKind.Heart, 239, 68, 68);
        Add("10201", "太阳", "符号", "太阳,阳光,sun", (int)ShapeKind.Sun, 255, 152, 0);
        Add("10202", "月牙", "符号", "月亮,月牙,moon", (int)ShapeKind.CrescentMoon, 124, 58, 237);
        Add("10203", "闪电", "符号", "闪电,lightning", (int)ShapeKind.Lightning, 255, 193, 7);
        Add("10204", "笑脸", "符号", "笑脸,smile", (int)ShapeKind.SmileyFace, 255, 193, 7);
        Add("10205", "六角星", "符号", "六角星,hexagram", (int)ShapeKind.Hexagram, 65, 105, 225);
        Add("10206", "八角星", "符号", "八角星,octagram", (int)ShapeKind.Octagram, 65, 105, 225);
        Add("10207", "爆炸框", "符号", "爆炸,explosion", (int)ShapeKind.Explosion, 255, 152, 0);
        Add("10400", "圆柱", "立体", "圆柱,cylinder", (int)ShapeKind.Cylinder, 65, 105, 225);
        Add("10401", "立方体", "立体", "立方体,cube", (int)ShapeKind.Cube, 65, 105, 225);
        Add("10402", "标注框", "标注", "标注,气泡,callout", (int)ShapeKind.Callout, 255, 193, 7);
        Add("10403", "平行四边形", "基础", "平行四边形,parallelogram", (int)ShapeKind.Parallelogram, 65, 105, 225);
        Add("10404", "梯形", "基础", "梯形,trapezoid", (int)ShapeKind.Trapezoid, 65, 105, 225);
        // These three use AddSvg, so they get Source common instead of builtin and ShapeKind 0;
        // the builtin/common refresh UPDATE later matches both sources.
        AddSvg("10500", "红色圆球", CommonCategoryName, "圆球,红球,光泽,球体,ball", RedGlossBallSvg, 241, 67, 54);
        AddSvg("10501", "蓝色圆球按钮", CommonCategoryName, "圆球,蓝球,按钮,光泽,球体,ball,button", BlueGlossButtonSvg, 31, 118, 189);
        AddSvg("10502", "红色五角星", CommonCategoryName, "五角星,红星,星,star", RedStarSvg, 224, 0, 63);

        // Microsoft.Data.Sqlite requires every command run while a transaction is open to carry
        // that transaction, hence each command below sets Transaction = txn.
        var txn = conn.BeginTransaction();
        try
        {
            // 清理已作废的 alpha 预置图标
            if (!firstSeed)
            {
                using (var delCmd = conn.CreateCommand())
                {
                    delCmd.Transaction = txn;
                    // Removes a fixed set of retired built-in Ids, limited to Source builtin so
                    // user icons reusing one of these Ids are not touched; on a library without
                    // them it deletes nothing.
                    delCmd.CommandText = "DELETE FROM Icons WHERE Source = 'builtin' AND Id IN ('10102', '10103', '10300', '10301', '10302', '10303');";
                    delCmd.ExecuteNonQuery();
                }
            }

            // 常用图标库改用「常用」类别 + common 来源（与 Material 库并列）。
            // 旧库中「常用」类别的图标仍是 builtin 来源，在此迁移一次。
            if (!firstSeed)
            {
                using var migrateCmd = conn.CreateCommand();
                migrateCmd.Transaction = txn;
                // Moves older builtin rows in the 常用 category to Source common, so the later
                // refresh and source filters treat them like the icons AddSvg creates; rerunning
                // it finds no builtin rows in that category and changes nothing.
                migrateCmd.CommandText = "UPDATE Icons SET Source = $common WHERE Source = 'builtin' AND Category = $cat;";
                migrateCmd.Parameters.AddWithValue("$common", SourceCommon);
                migrateCmd.Parameters.AddWithValue("$cat", CommonCategoryName);
                migrateCmd.ExecuteNonQuery();
            }

            foreach (var icon in builtins)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = txn;
                cmd.Parameters.AddWithValue("$Id", icon.Id);
                cmd.Parameters.AddWithValue("$Name", icon.Name);
                cmd.Parameters.AddWithValue("$Category", icon.Category);
                cmd.Parameters.AddWithValue("$Keywords", icon.Keywords);
                cmd.Parameters.AddWithValue("$Kind", (int)icon.Kind);
                cmd.Parameters.AddWithValue("$ShapeKind", icon.ShapeKind);
                cmd.Parameters.AddWithValue("$SvgData", icon.SvgData);
                cmd.Parameters.AddWithValue("$HasFill", icon.HasFill ? 1 : 0);
                cmd.Parameters.AddWithValue("$FillR", icon.FillR);
                cmd.Parameters.AddWithValue("$FillG", icon.FillG);
                cmd.Parameters.AddWithValue("$FillB", icon.FillB);
                cmd.Parameters.AddWithValue("$FillA", icon.FillA);
                cmd.Parameters.AddWithValue("$ImageMime", icon.ImageMime);
                cmd.Parameters.AddWithValue("$Source", icon.Source);
                // Round-trip ISO 8601 text in UTC; it is only written on insert, since neither
                // refresh UPDATE touches CreatedAt.
                cmd.Parameters.AddWithValue("$CreatedAt", DateTime.UtcNow.ToString("o"));

                // Parameters are bound once per icon and the command text is swapped between
                // statements, so the UPDATE and the INSERT OR IGNORE below see the same values.
                if (firstSeed)
                {
                    // 首次建空库：纯 INSERT 种满预置图标
                    cmd.CommandText = """
                        INSERT OR IGNORE INTO Icons (Id, Name, Category, Keywords, Kind, ShapeKind, SvgData, HasFill, FillR, FillG, FillB, FillA, ImageMime, Source, CreatedAt)
                        VALUES ($Id, $Name, $Category, $Keywords, $Kind, $ShapeKind, $SvgData, $HasFill, $FillR, $FillG, $FillB, $FillA, $ImageMime, $Source, $CreatedAt);
                        """;
                    cmd.ExecuteNonQuery();
                    continue;
                }

                // 已有预置图标：把当前代码里的新版几何与底色写回（builtin 与通用共用同一种刷新逻辑）；用户自建图标不命中（Source 不匹配）
                cmd.CommandText = """
                    UPDATE Icons SET SvgData = $SvgData, FillR = $FillR, FillG = $FillG, FillB = $FillB
                    WHERE Id = $Id AND Source IN ('builtin','common')
                      AND (IFNULL(SvgData, '') <> IFNULL($SvgData, '')
                           OR FillR <> $FillR OR FillG <> $FillG OR FillB <> $FillB);
                    """;
                cmd.ExecuteNonQuery();

                // 对缺的则补插入
                cmd.CommandText = """
                    INSERT OR IGNORE INTO Icons (Id, Name, Category, Keywords, Kind, ShapeKind, SvgData, HasFill, FillR, FillG, FillB, FillA, ImageMime, Source, CreatedAt)
                    VALUES ($Id, $Name, $Category, $Keywords, $Kind, $ShapeKind, $SvgData, $HasFill, $FillR, $FillG, $FillB, $FillA, $ImageMime, $Source, $CreatedAt);
                    """;
                // After the UPDATE, an Id that is already present is ignored here, so this only
                // adds built-ins that are new in code or were deleted from the library.
                cmd.ExecuteNonQuery();
            }

            // Committing before SeedMaterialIcons is required: that method begins its own
            // transaction on this connection, and Microsoft.Data.Sqlite does not allow a second
            // transaction while one is open.
            txn.Commit();
            SeedMaterialIcons(conn, firstSeed);
        }
        finally
        {
            // Disposing an uncommitted transaction rolls it back, so a failure in the built-in
            // loop leaves none of its deletes, migrations or refreshes; a failure inside
            // SeedMaterialIcons happens after the commit and does not undo them.
            txn?.Dispose();
        }

        // ShapeKind shapes get their SvgData from IconSvgFactory at every start, so a change in
        // the factory output reaches stored rows through the refresh UPDATE above.
        void Add(string id, string name, string cat, string kw, int shapeKind, int r, int g, int b)
        {
            builtins.Add(new IconInfo
            {
                Id = id,
                Name = name,
                Category = cat,
                Keywords = kw,
                Kind = IconKind.Vector,
                ShapeKind = shapeKind,
                HasFill = true,
                // 复合路径形状在建库时由内置 SVG 工厂预生成，界面与底层同一套图标
                SvgData = IconSvgFactory.BuildSvg((Document.ShapeKind)shapeKind),
                FillR = r,
                FillG = g,
                FillB = b,
                FillA = 255,
                Source = "builtin"
            });
        }

        // 添加一个 SVG 图标：SvgData 直接写入给定的矢量 SVG，
        // ShapeKind 留 0（非复合路径图标），界面按 SvgData 走 SVG 渲染。
        void AddSvg(string id, string name, string cat, string kw, string svg, int r, int g, int b)
        {
            // ViewBoxSize 100 here matches the 100-unit viewBox of the SVG constants, but the
            // built-in INSERT does not list that column, so the stored value comes from the column
            // default, which is also 100.
            builtins.Add(new IconInfo
            {
                Id = id,
                Name = name,
                Category = cat,
                Keywords = kw,
                Kind = IconKind.Vector,
                ShapeKind = 0,
                HasFill = true,
                SvgData = svg,
                ViewBoxSize = 100,
                FillR = r,
                FillG = g,
                FillB = b,
                FillA = 255,
                Source = SourceCommon
            });
        }
    }

    /// <summary>
    /// Material 内置图标库（2103 个）：
    /// 种子 INSERT（受 Meta.material_seed_version 持久化门控）→ Keywords 修订重建 → 清退项。
    /// </summary>
    private static void SeedMaterialIcons(SqliteConnection conn, bool tableEmpty)
    {
        // On a brand-new library there are no Material rows yet, so reindexing and pruning are
        // skipped and only the insert below runs.
        if (!tableEmpty)
        {
            // 关键字翻译修订 → 重建「名称+关键字」搜索词；
            // viewBox 修正 + 单一类别（含老「Material」类别）改成按场景分类的类别
            ReindexMaterialKeywords(conn);
            RemoveRetiredMaterialIcons(conn);
        }

        // Once the Meta row matches the current version the resource is not even parsed, so a
        // normal start costs only the checks above.
        if (IsSeedComplete(conn))
        {
            return;
        }

        List<(string Name, string Svg, string Category, int ViewBox)>? seeds;
        try
        {
            // Any exception from reading or parsing the resource, including a root that is not a
            // JSON array, is swallowed; the version stays unrecorded, so the next start tries
            // again.
            seeds = LoadMaterialIconSeed();
        }
        catch
        {
            // 种子资源损坏等异常：静默跳过；下次启动重试（种子版本未记录）
            return;
        }

        if (seeds is null || seeds.Count == 0)
        {
            return;
        }

        // One transaction around the whole loop makes the bulk insert a single commit and leaves
        // no partial seed if a row fails.
        var txn = conn.BeginTransaction();
        try
        {
            // 逐条 INSERT OR IGNORE
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = txn;
                cmd.CommandText = """
                    INSERT OR IGNORE INTO Icons (Id, Name, Category, Keywords, Kind, ShapeKind, SvgData, ViewBoxSize, TranslationRev, HasFill, FillR, FillG, FillB, FillA, ImageMime, Source, CreatedAt)
                    VALUES ($Id, $Name, $Category, $Keywords, $Kind, $ShapeKind, $SvgData, $ViewBox, $TransRev, $HasFill, $FillR, $FillG, $FillB, $FillA, $ImageMime, $Source, $CreatedAt);
                    """;
                // The command and its parameters are created once and only their values change per
                // icon, so the SQL text is prepared a single time for the whole loop.
                var pId = cmd.Parameters.Add("$Id", SqliteType.Text);
                var pName = cmd.Parameters.Add("$Name", SqliteType.Text);
                var pCat = cmd.Parameters.Add("$Category", SqliteType.Text);
                var pKw = cmd.Parameters.Add("$Keywords", SqliteType.Text);
                var pKind = cmd.Parameters.Add("$Kind", SqliteType.Integer);
                var pSk = cmd.Parameters.Add("$ShapeKind", SqliteType.Integer);
                var pSvg = cmd.Parameters.Add("$SvgData", SqliteType.Text);
                var pVb = cmd.Parameters.Add("$ViewBox", SqliteType.Integer);
                // Translation revision 2 must match the revision used by ReindexMaterialKeywords;
                // otherwise every freshly seeded row would be rewritten on the next start.
                cmd.Parameters.Add("$TransRev", SqliteType.Integer).Value = 2;
                var pFill = cmd.Parameters.Add("$HasFill", SqliteType.Integer);
                var pR = cmd.Parameters.Add("$FillR", SqliteType.Integer);
                var pG = cmd.Parameters.Add("$FillG", SqliteType.Integer);
                var pB = cmd.Parameters.Add("$FillB", SqliteType.Integer);
                var pA = cmd.Parameters.Add("$FillA", SqliteType.Integer);
                var pMime = cmd.Parameters.Add("$ImageMime", SqliteType.Text);
                var pSrc = cmd.Parameters.Add("$Source", SqliteType.Text);
                var pCre = cmd.Parameters.Add("$CreatedAt", SqliteType.Text);

                var created = DateTime.UtcNow.ToString("o");
                foreach (var s in seeds)
                {
                    // The Id depends only on the icon name, so reseeding after a version change
                    // hits the same Ids and INSERT OR IGNORE leaves existing rows alone.
                    pId.Value = BuildMaterialIconId(s.Name);
                    pName.Value = s.Name;
                    // LoadMaterialIconSeed already replaces a blank category with Classify(name),
                    // so this ClassifyAll fallback applies only when that classifier itself
                    // returned a blank string.
                    pCat.Value = string.IsNullOrWhiteSpace(s.Category)
                        ? IconSceneClassifier.FormatCategories(IconSceneClassifier.ClassifyAll(s.Name))
                        : s.Category!;
                    // 写入由名称生成的搜索词（含中文翻译）
                    pKw.Value = IconLocalizer.BuildSearchText(s.Name);
                    pKind.Value = (int)IconKind.Vector;
                    pSk.Value = 0; // SVG图标
                    pSvg.Value = s.Svg;
                    // LoadMaterialIconSeed never yields a non-positive view box, so the 24 here
                    // only guards against a direct caller passing one.
                    pVb.Value = s.ViewBox > 0 ? s.ViewBox : 24;
                    pFill.Value = 1; // HasFill=true
                    pR.Value = 65; pG.Value = 105; pB.Value = 225; pA.Value = 255; // #4169E1
                    pMime.Value = "image/svg+xml";
                    pSrc.Value = MaterialIconSource;
                    pCre.Value = created;
                    cmd.ExecuteNonQuery();
                }
            }

            // The version is marked only after the commit; if marking failed, the next start would
            // repeat the insert, which INSERT OR IGNORE turns into no change for rows already
            // present.
            txn.Commit();
            MarkSeedComplete(conn);
        }
        finally
        {
            txn?.Dispose();
        }
    }

    /// <summary>
    /// A missing row gives a null scalar and therefore false, as does any stored value that differs
    /// from MaterialSeedVersion in even one character.
    /// </summary>
    private static bool IsSeedComplete(SqliteConnection conn)
    {
        using var check = conn.CreateCommand();
        check.CommandText = "SELECT Value FROM Meta WHERE Key = $k;";
        check.Parameters.AddWithValue("$k", MaterialSeedVersionKey);
        var val = check.ExecuteScalar() as string;
        return string.Equals(val, MaterialSeedVersion, StringComparison.Ordinal);
    }

    private static void MarkSeedComplete(SqliteConnection conn)
    {
        using var mark = conn.CreateCommand();
        // INSERT OR REPLACE on the Key primary key keeps a single row for the version key however
        // often it is marked.
        mark.CommandText = "INSERT OR REPLACE INTO Meta (Key, Value) VALUES ($k, $v);";
        mark.Parameters.AddWithValue("$k", MaterialSeedVersionKey);
        mark.Parameters.AddWithValue("$v", MaterialSeedVersion);
        mark.ExecuteNonQuery();
    }

    /// <summary>
    /// 静默重建 Material 内置图标已持久化的「名称+关键字搜索词」。
    /// 触发：a) 翻译修订号不是当前版本；b) ViewBoxSize 不是 24 / 类别为 "Material" 或单一类别需校正。
    /// </summary>
    private static void ReindexMaterialKeywords(SqliteConnection conn)
    {
        // The cheap COUNT check avoids parsing the whole seed resource when every Material row
        // already has view box 24, a comma in its category and revision 2.
        using (var check = conn.CreateCommand())
        {
            check.CommandText = "SELECT COUNT(*) FROM Icons WHERE Source = $src AND (ViewBoxSize <> 24 "
                              + "     OR Category = $legacy OR Category NOT LIKE '%,%' "
                              + "     OR TranslationRev <> $rev);";
            check.Parameters.AddWithValue("$src", MaterialIconSource);
            check.Parameters.AddWithValue("$legacy", LegacyMaterialIconCategory);
            check.Parameters.AddWithValue("$rev", 2);
            if (Convert.ToInt64(check.ExecuteScalar()) == 0L)
            {
                return;
            }
        }

        // Failure to load the seed here is silent as well; rows stay as they are and the same
        // check runs again next start.
        List<(string Name, string Svg, string Category, int ViewBox)>? seeds;
        try
        {
            seeds = LoadMaterialIconSeed();
        }
        catch
        {
            return;
        }

        if (seeds is null || seeds.Count == 0)
        {
            return;
        }

        var txn = conn.BeginTransaction();
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = txn;
            // SQLite evaluates every SET expression against the old row values, so the Keywords
            // CASE still sees the old TranslationRev even though TranslationRev is assigned in the
            // same statement. Example: a row with revision 1, view box 24 and category I,P gets
            // new keywords and revision 2, while its view box and category stay unchanged.
            cmd.CommandText = "UPDATE Icons SET "
                            + "Keywords    = CASE WHEN TranslationRev <> $Rev THEN $Kw ELSE Keywords END, "
                            + "TranslationRev = $Rev, "
                            + "ViewBoxSize = CASE WHEN ViewBoxSize <> $Vb THEN $Vb ELSE ViewBoxSize END, "
                            + "Category    = CASE WHEN Category NOT LIKE '%,%' THEN $Cat ELSE Category END "
                            + "WHERE Id = $Id AND Source = $Src "
                            + "  AND (TranslationRev <> $Rev "
                            + "       OR ViewBoxSize <> $Vb OR Category NOT LIKE '%,%');";
            var pId = cmd.Parameters.Add("$Id", SqliteType.Text);
            var pKw = cmd.Parameters.Add("$Kw", SqliteType.Text);
            var pVb = cmd.Parameters.Add("$Vb", SqliteType.Integer);
            var pCat = cmd.Parameters.Add("$Cat", SqliteType.Text);
            var pSrc = cmd.Parameters.Add("$Src", SqliteType.Text);
            var pRev = cmd.Parameters.Add("$Rev", SqliteType.Integer);
            pSrc.Value = MaterialIconSource;
            pRev.Value = 2;
            foreach (var s in seeds)
            {
                // Rows are located by the same name hash used when seeding, so a seed entry whose
                // name has no stored row simply updates nothing.
                pId.Value = BuildMaterialIconId(s.Name);
                // 搜索词按当前翻译重建，修订号不同时由 WHERE 命中写回
                pKw.Value = IconLocalizer.BuildSearchText(s.Name);
                // 单一类别（含老 "Material" 类别）→ 场景分类类别
                pCat.Value = string.IsNullOrWhiteSpace(s.Category)
                    ? IconSceneClassifier.FormatCategories(IconSceneClassifier.ClassifyAll(s.Name))
                    : s.Category!;
                // Same default as the seed insert; rows whose view box already equals this value
                // keep it through the CASE.
                pVb.Value = s.ViewBox > 0 ? s.ViewBox : 24;
                cmd.ExecuteNonQuery();
            }

            txn.Commit();
        }
        finally
        {
            // Disposal without a commit rolls the updates back, so an exception in the loop leaves
            // every Material row as it was before this pass.
            txn.Dispose();
        }
    }

    /// <summary>剔除字符串里的控制字符（有剔除时再去掉首尾空白）。</summary>
    private static string StripControlChars(string? s)
    {
        // Null and empty input come back unchanged, null included, so callers must not assume a
        // non-null result from a null argument.
        if (string.IsNullOrEmpty(s))
        {
            return s!;
        }

        // 先做一次发现循环：没有控制字符就直接返回原串（零分配）。
        var hasControl = false;
        // The scanning loop exits at the first control character; when none is found the very same
        // string instance is returned.
        foreach (var ch in s)
        {
            if (char.IsControl(ch))
            {
                hasControl = true;
                break;
            }
        }

        if (!hasControl)
        {
            return s;
        }

        // Capacity equals the input length because the result can only be shorter.
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            if (!char.IsControl(ch))
            {
                sb.Append(ch);
            }
        }

        return sb.ToString().Trim();
    }

    /// <summary>扫描期幂等清退库里已存在的作废 Material 图标（按名称算出 Id 删除）。</summary>
    private static readonly string[] RetiredMaterialIconNames =
    {
        "None",
    };

    /// <summary>
    /// Runs outside any transaction, so each DELETE commits on its own; deleting an Id that is not
    /// present changes nothing, which makes the pass safe to repeat on every start.
    /// </summary>
    private static void RemoveRetiredMaterialIcons(SqliteConnection conn)
    {
        if (RetiredMaterialIconNames.Length == 0)
        {
            return;
        }

        using var delCmd = conn.CreateCommand();
        delCmd.CommandText = "DELETE FROM Icons WHERE Source = $src AND Id = $id;";
        var pSrc = delCmd.Parameters.Add("$src", SqliteType.Text);
        var pId = delCmd.Parameters.Add("$id", SqliteType.Text);
        pSrc.Value = MaterialIconSource;
        foreach (var name in RetiredMaterialIconNames)
        {
            pId.Value = BuildMaterialIconId(name);
            delCmd.ExecuteNonQuery();
        }
    }

    /// <summary>Material 内置图标的稳定 Id：'9' 前缀 + 图标名的 FNV-1a 哈希（与图标集顺序无关）。</summary>
    private static string BuildMaterialIconId(string name)
    {
        // 32-bit FNV-1a with the standard offset basis and prime, applied to UTF-16 code units
        // rather than bytes; the multiply wraps modulo 2^32 in the default unchecked context. For
        // ASCII names this equals byte-wise FNV-1a.
        uint hash = 0x811C9DC5u;
        foreach (var ch in name)
        {
            hash ^= ch;
            hash *= 0x01000193u;
        }

        // x8 gives eight lowercase hex digits with leading zeros, so these Ids are always nine
        // characters, shorter than the 45-character Ids SaveLocalImageIcon builds with the same 9
        // prefix.
        return "9" + hash.ToString("x8");
    }

    private static List<(string Name, string Svg, string Category, int ViewBox)>? LoadMaterialIconSeed()
    {
        // The stream and the parsed document are both disposed when the method returns, so only
        // the copied strings in the list outlive it.
        using var stream = typeof(IconStore).Assembly.GetManifestResourceStream(MaterialSeedResource);
        if (stream is null)
        {
            return null;
        }

        using var doc = JsonDocument.Parse(stream);
        var list = new List<(string Name, string Svg, string Category, int ViewBox)>(MaterialIconCount);
        foreach (var el in doc.RootElement.EnumerateArray())
        {
            // Fields are n for name, s for SVG, c for category and v for view box; an entry
            // without a usable name or SVG is skipped, not reported.
            var name = el.TryGetProperty("n", out var np) ? np.GetString() : null;
            var svg = el.TryGetProperty("s", out var sp) ? sp.GetString() : null;
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(svg))
            {
                continue;
            }

            // 种子缺 "c" 字段时按图标名做场景分类
            var cat = el.TryGetProperty("c", out var cp) ? cp.GetString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(cat))
            {
                cat = IconSceneClassifier.Classify(name);
            }

            // viewBox 边长（缺省为图标集原始 24）
            var vb = 24;
            // The view box stays 24 when v is absent, not an integer, zero or negative; e.g. v =
            // 20 gives 20, v = -1 gives 24.
            if (el.TryGetProperty("v", out var vp) && vp.TryGetInt32(out var v) && v > 0)
            {
                vb = v;
            }

            list.Add((name, svg, cat, vb));
        }

        return list;
    }

    // ---- 业务 API ----

    public List<IconInfo> QueryIcons(string category, string keyword, string? source = null)
    {
        // Each call opens and closes its own connection, so results reflect the file at call time
        // and no state is kept between calls.
        var result = new List<IconInfo>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();

        var where = new List<string>();
        // Every supplied filter adds one condition and all are joined with AND; with no filters
        // the query returns every icon.
        if (!string.IsNullOrWhiteSpace(source))
        {
            where.Add("Source = $src");
            cmd.Parameters.AddWithValue("$src", source.Trim());
        }

        if (!string.IsNullOrWhiteSpace(category))
        {
            var c = category.Trim();
            where.Add("(Category = $cat0 OR Category LIKE $cat1 OR Category LIKE $cat2 OR Category LIKE $cat3)");
            cmd.Parameters.AddWithValue("$cat0", c);
            cmd.Parameters.AddWithValue("$cat1", c + ",%");
            cmd.Parameters.AddWithValue("$cat2", "%," + c + ",%");
            cmd.Parameters.AddWithValue("$cat3", "%," + c);
        }

        if (!string.IsNullOrWhiteSpace(keyword))
        {
            // 剔除关键词字符串里隐含的控制字符，防搜索词中掺入不可见字符污染 LIKE 模式
            var kw = StripControlChars(keyword.Trim());
            // A keyword made only of control characters strips to empty and then adds no filter at
            // all.
            if (kw.Length > 0)
            {
                where.Add("(Name LIKE $kw OR Keywords LIKE $kw OR Category LIKE $kw)");
                // Wrapped in % on both sides for a substring match; SQLite LIKE is
                // case-insensitive for ASCII letters by default, so ball also finds Ball.
                cmd.Parameters.AddWithValue("$kw", $"%{kw}%");
            }
        }

        // The ordinals read below depend on this column order, which is the same in GetIcon;
        // changing one list means changing both readers.
        cmd.CommandText = "SELECT Id, Name, Category, Keywords, Kind, ShapeKind, SvgData, HasFill, FillR, FillG, FillB, FillA, ImageData, ImageMime, Source, ViewBoxSize, TranslationRev "
                        + "FROM Icons"
                        + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "")
                        + " ORDER BY Category, Id;";

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // NULL columns are mapped to defaults: empty keywords and SVG, ShapeKind 0, MIME
            // image/png, view box 100 and revision 0; Name, Category and Source are read directly
            // because the schema makes them NOT NULL or always writes them.
            result.Add(new IconInfo
            {
                Id = reader.GetString(0),
                Name = reader.GetString(1),
                Category = reader.GetString(2),
                Keywords = reader.IsDBNull(3) ? "" : reader.GetString(3),
                Kind = (IconKind)reader.GetInt32(4),
                ShapeKind = reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
                SvgData = reader.IsDBNull(6) ? "" : reader.GetString(6),
                HasFill = reader.GetInt32(7) != 0,
                FillR = reader.GetInt32(8),
                FillG = reader.GetInt32(9),
                FillB = reader.GetInt32(10),
                FillA = reader.GetInt32(11),
                ImageData = reader.IsDBNull(12) ? null : (byte[])reader.GetValue(12),
                ImageMime = reader.IsDBNull(13) ? "image/png" : reader.GetString(13),
                Source = reader.GetString(14),
                ViewBoxSize = reader.IsDBNull(15) ? 100 : reader.GetInt32(15),
                TranslationRev = reader.IsDBNull(16) ? 0 : reader.GetInt32(16)
            });
        }
        return result;
    }

    public List<string> GetCategories()
    {
        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Reads every row's category, so the cost grows with the whole library rather than the
        // number of distinct categories.
        cmd.CommandText = "SELECT Category FROM Icons;";
        using var reader = cmd.ExecuteReader();
        // 此处返回原始类别 key，本地化显示由视图层负责。
        // 多场景图标的 Category = "I,P"：拆分后分别进全集（点某场景类别筛选能命中所有该类图标）
        while (reader.Read())
        {
            if (reader.IsDBNull(0))
            {
                continue;
            }

            // A multi-scene value such as I,P contributes each part separately, and the ordinal
            // set keeps only the first occurrence of each part.
            foreach (var part in IconSceneClassifier.ParseCategories(reader.GetString(0)))
            {
                if (seen.Add(part))
                {
                    list.Add(part);
                }
            }
        }

        // 按 CurrentCulture（而非 Ordinal）排序，显示顺序更自然。
        list.Sort(StringComparer.CurrentCulture);

        // Each call builds a fresh list, so callers may change it freely.
        return list;
    }

    /// <summary>保存用户导入的图片图标到本地库；返回新 Id。</summary>
    public string SaveLocalImageIcon(string name, byte[] imageData, string mime, string category = "我的图标")
    {
        // Null and zero-length data both raise ArgumentException before anything is written.
        if (imageData is null || imageData.Length == 0)
        {
            throw new ArgumentException("图片数据为空", nameof(imageData));
        }

        var info = new IconInfo
        {
            Id = "9" + DateTime.Now.ToString("yyMMddHHmmss") + Guid.NewGuid().ToString("N"),
            Name = string.IsNullOrWhiteSpace(name) ? "图片图标" : name.Trim(),
            Category = string.IsNullOrWhiteSpace(category) ? "我的图标" : category.Trim(),
            Keywords = string.IsNullOrWhiteSpace(name) ? "" : name.Trim(),
            Kind = IconKind.Image,
            ImageData = imageData,
            ImageMime = string.IsNullOrWhiteSpace(mime) ? "image/png" : mime.Trim()
        };

        // Written with Source local, which the built-in refresh and the Material passes never
        // match, so these rows survive every reseed.
        UpsertIcon(info, "local");
        return info.Id;
    }

    public IconInfo? GetIcon(string id)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id, Name, Category, Keywords, Kind, ShapeKind, SvgData, HasFill, FillR, FillG, FillB, FillA, ImageData, ImageMime, Source, ViewBoxSize, TranslationRev FROM Icons WHERE Id = $id;";
        // Id is the primary key, so at most one row can match and only the first Read is needed.
        cmd.Parameters.AddWithValue("$id", id);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        return new IconInfo
        {
            Id = reader.GetString(0),
            Name = reader.GetString(1),
            Category = reader.GetString(2),
            Keywords = reader.IsDBNull(3) ? "" : reader.GetString(3),
            Kind = (IconKind)reader.GetInt32(4),
            ShapeKind = reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
            SvgData = reader.IsDBNull(6) ? "" : reader.GetString(6),
            HasFill = reader.GetInt32(7) != 0,
            FillR = reader.GetInt32(8),
            FillG = reader.GetInt32(9),
            FillB = reader.GetInt32(10),
            FillA = reader.GetInt32(11),
            ImageData = reader.IsDBNull(12) ? null : (byte[])reader.GetValue(12),
            ImageMime = reader.IsDBNull(13) ? "image/png" : reader.GetString(13),
            Source = reader.GetString(14),
            ViewBoxSize = reader.IsDBNull(15) ? 100 : reader.GetInt32(15),
            TranslationRev = reader.IsDBNull(16) ? 0 : reader.GetInt32(16)
        };
    }

    /// <summary>
    /// Inserts a new row or, on an existing Id, overwrites every column except CreatedAt, which
    /// keeps the time of the first insert. The source argument, not icon.Source, decides the stored
    /// Source.
    /// </summary>
    public void UpsertIcon(IconInfo icon, string source)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO Icons (Id, Name, Category, Keywords, Kind, ShapeKind, SvgData, ViewBoxSize, TranslationRev, HasFill, FillR, FillG, FillB, FillA, ImageData, ImageMime, Source, CreatedAt)
            VALUES ($Id, $Name, $Category, $Keywords, $Kind, $ShapeKind, $SvgData, $ViewBox, $Rev, $HasFill, $FillR, $FillG, $FillB, $FillA, $ImageData, $ImageMime, $Source, $CreatedAt)
            ON CONFLICT(Id) DO UPDATE SET
                Name=excluded.Name, Category=excluded.Category, Keywords=excluded.Keywords,
                Kind=excluded.Kind, ShapeKind=excluded.ShapeKind,
                SvgData=excluded.SvgData, ViewBoxSize=excluded.ViewBoxSize,
                TranslationRev=excluded.TranslationRev, HasFill=excluded.HasFill,
                FillR=excluded.FillR, FillG=excluded.FillG, FillB=excluded.FillB, FillA=excluded.FillA,
                ImageData=excluded.ImageData, ImageMime=excluded.ImageMime, Source=excluded.Source;
            """;
        cmd.Parameters.AddWithValue("$Id", icon.Id);
        cmd.Parameters.AddWithValue("$Name", icon.Name);
        cmd.Parameters.AddWithValue("$Category", icon.Category);
        // Null keywords and SVG are stored as empty strings, a view box of zero or less is stored
        // as 100, and null image data is bound as DBNull so the BLOB column becomes NULL.
        cmd.Parameters.AddWithValue("$Keywords", icon.Keywords ?? "");
        cmd.Parameters.AddWithValue("$Kind", (int)icon.Kind);
        cmd.Parameters.AddWithValue("$ShapeKind", icon.ShapeKind);
        cmd.Parameters.AddWithValue("$SvgData", icon.SvgData ?? "");
        cmd.Parameters.AddWithValue("$ViewBox", icon.ViewBoxSize > 0 ? icon.ViewBoxSize : 100);
        cmd.Parameters.AddWithValue("$Rev", icon.TranslationRev);
        cmd.Parameters.AddWithValue("$HasFill", icon.HasFill ? 1 : 0);
        cmd.Parameters.AddWithValue("$FillR", icon.FillR);
        cmd.Parameters.AddWithValue("$FillG", icon.FillG);
        cmd.Parameters.AddWithValue("$FillB", icon.FillB);
        cmd.Parameters.AddWithValue("$FillA", icon.FillA);
        cmd.Parameters.AddWithValue("$ImageData", (object?)icon.ImageData ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ImageMime", icon.ImageMime);
        cmd.Parameters.AddWithValue("$Source", source);
        cmd.Parameters.AddWithValue("$CreatedAt", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
    }
}
