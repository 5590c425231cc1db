/*
 * Holds ready-made SVG icon markup as constant raw string literals. Each icon has a 0–100 viewBox
 * that wraps a scaled group, so the artwork is drawn in its own larger coordinate space. Body
 * colors are written as the tokens currentColor, lightColor, shadeColor and edgeColor in
 * stop-color, fill and stroke attributes. Swapping those words in the text recolors the body,
 * while the literal white highlights and black shadows stay fixed. lightColor, shadeColor and
 * edgeColor are not color names SVG knows, so they must be replaced before the markup renders in
 * those colors.
 */
namespace Elvavio.Engine.Persistence;

/// <summary>
/// 预置的常青 SVG 图标源码（内嵌常量）。
/// 主体色使用 currentColor/lightColor/shadeColor/edgeColor 占位符，可换色。
/// </summary>
internal static class CommonSvg
{
    /// <summary>
    /// Glossy ball drawn in a 1000-unit space: scale(0.1) maps the body circle at (500,480) with
    /// radius 420 to (50,48) with radius 42 in the viewBox. The body gradient runs from lightColor
    /// at the offset focus, through currentColor and shadeColor, to edgeColor at the rim, which
    /// puts the bright spot at the upper left. The shadow filter blurs the shape's alpha, shifts it
    /// by (15,25), which is (1.5,2.5) after scaling, and cuts its opacity to 0.4. It then merges
    /// that result beneath the original shape, inside a region widened by 20% per side so the blur
    /// is not cropped.
    /// </summary>
    public const string CommonRedBall = /* language=xml */ """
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
    /// Ringed ball drawn in a 512-unit space, because 0.1953125 is 100/512; its center (256,234)
    /// lands at about (50, 45.7). The gradients use userSpaceOnUse, so their centers and radii are
    /// in the same 512-unit space. Later shapes paint over earlier ones, so the order matters.
    /// First comes a blurred edgeColor disc shifted 10 units down, then the white ring of radius
    /// 224, then the ball of radius 192 stroked in edgeColor. Last come the gloss and bottom glow,
    /// clipped to a circle identical to the ball, which keeps them off the ring.
    /// </summary>
    public const string CommonBlueBall = /* language=xml */ """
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
    /// Sticker-style star in the same 512-unit space as the blue ball. Each tip and inner corner is
    /// rounded by a quadratic curve whose control point is the sharp vertex; for the top tip that
    /// is Q 256 76, between x 251.06 and 260.94. The white outline reaches y 76 but the gradient
    /// star only reaches y 94, so the white shows as a border around the star. The drop shadow is
    /// applied only to the white shape. The gradient is centered at (240,230), left of and above
    /// the star's axis at x 256, so its highlight sits off-center.
    /// </summary>
    public const string CommonRedStar = /* language=xml */ """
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
}
