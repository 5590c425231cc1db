/*
 * Runs the member purchase flow through VipService. On load it lists products as text lines whose
 * indices match _info.Products; a payment button creates an order and shows its QR code, and a
 * three-second timer polls for payment. The timer, the buttons and the Closed handler share fields
 * for the current order number, the Alipay flag, a re-entry guard and the paid flag. On success it
 * writes the new level and expiry to AppConfig, saves, starts an entitlement refresh and ends with
 * DialogResult true. Starting a new order or closing the window runs StopOrder first.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Elvavio.Engine.Persistence;
using QRCoder;

namespace telveTia;

/// <summary>会员购买：列出套餐 → 下单 → 显示付款二维码 → 轮询支付结果，直到支付成功、取消或关闭。</summary>
public partial class VipPurchaseDialog : Window
{
    /// <summary>
    /// Must be set before the window loads, because the Loaded handler reads Token to fetch
    /// products.
    /// </summary>
    public string Token { get; set; } = string.Empty;
    public long VipId { get; set; }

    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so its handler can update controls directly.
    /// </summary>
    private readonly DispatcherTimer _pollTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    private VipService.ProductInfo _info = new();
    private string _orderNumber = string.Empty;
    private bool _alipayOrder;
    /// <summary>
    /// _checking stops a slow check from overlapping the next tick; _paid stops all checks after
    /// success.
    /// </summary>
    private bool _checking;
    private bool _paid;

    public VipPurchaseDialog()
    {
        InitializeComponent();
        _pollTimer.Tick += async (_, _) => await CheckPaymentOnceAsync();
        Loaded += async (_, _) => await LoadProductsAsync();
        Closed += (_, _) => StopOrder();
    }

    private async Task LoadProductsAsync()
    {
        PayStatusText.Text = "正在获取套餐…";
        try
        {
            _info = await VipService.GetProductsAsync(Token);
        }
        catch
        {
            _info = new VipService.ProductInfo();
        }
        ProductList.Items.Clear();
        foreach (var p in _info.Products)
        {
            // Amount is used when positive, otherwise Month, and the unit defaults to 个月. For
            // example, Type VIP, Amount 0, Month 12, no unit, promotion 99 and price 128 give "VIP
            // 12个月  ¥99（原价 ¥128）".
            var amount = p.Amount > 0 ? p.Amount : p.Month;
            var unit = string.IsNullOrEmpty(p.Unit) ? "个月" : p.Unit;
            var text = $"{p.Type}  {amount}{unit}  ¥{p.PromotionPrice:0.##}";
            if (p.Price > p.PromotionPrice) text += $"（原价 ¥{p.Price:0.##}）";
            var intro = string.IsNullOrWhiteSpace(p.Introduce) ? p.Explain : p.Introduce;
            if (!string.IsNullOrWhiteSpace(intro)) text += "  " + intro;
            ProductList.Items.Add(text);
        }
        // Selecting the first row raises SelectionChanged, which fills in the rights text for it.
        if (ProductList.Items.Count > 0) ProductList.SelectedIndex = 0;
        PayStatusText.Text = _info.Products.Count > 0 ? "选择套餐后点击支付方式" : "暂时无法获取套餐，请稍后重试";
    }

    private void ProductList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SelectedProduct() is not { } p) return;
        // Type is matched after upper-casing; any type other than SVIP or ZVIP shows the VIP
        // rights.
        RightsText.Text = p.Type.ToUpperInvariant() switch
        {
            "SVIP" => _info.SvipRights,
            "ZVIP" => _info.ZvipRights,
            _ => _info.VipRights,
        };
        double originYearFee = _info.GetOriginYearFee(p.Type);
        // The original yearly fee is appended only when it is positive.
        if (originYearFee > 0) RightsText.Text += $"\n{p.Type} 原价年费 ¥{originYearFee:0.##}";
    }

    private VipService.Product? SelectedProduct()
    {
        int i = ProductList.SelectedIndex;
        // The list index maps straight into _info.Products because both were filled in the same
        // order; −1 or an index out of range gives null.
        return i >= 0 && i < _info.Products.Count ? _info.Products[i] : null;
    }

    private async void WechatPayBtn_Click(object sender, RoutedEventArgs e) => await StartPaymentAsync(alipay: false);

    private async void AlipayBtn_Click(object sender, RoutedEventArgs e) => await StartPaymentAsync(alipay: true);

    /// <summary>为选中套餐下单并显示付款二维码；支付宝用订单号另取其二维码。</summary>
    private async Task StartPaymentAsync(bool alipay)
    {
        if (SelectedProduct() is not { } product)
        {
            PayStatusText.Text = "请先选择套餐";
            return;
        }
        // Stops polling and closes any unpaid Alipay order before a new order replaces it.
        StopOrder();
        // Both buttons stay disabled while the order is created so a second click cannot start
        // another; finally re-enables them whatever the outcome.
        WechatPayBtn.IsEnabled = AlipayBtn.IsEnabled = false;
        PayStatusText.Text = "正在创建订单…";
        try
        {
            var order = await VipService.CreateOrderAsync(Token, VipId, product);
            var qr = order.QrCode;
            if (alipay)
            {
                // For Alipay the order's own QrCode is replaced by one fetched with the order
                // number; a null or empty result throws, and its message becomes the status.
                qr = await VipService.CreateAlipayQrAsync(order.OrderNumber) ?? string.Empty;
                if (qr.Length == 0) throw new InvalidOperationException("支付宝二维码创建失败");
                _alipayOrder = true;
            }
            _orderNumber = order.OrderNumber;
            PayQrImage.Source = RenderQr(qr);
            PayQrImage.Visibility = Visibility.Visible;
            PayStatusText.Text = alipay ? "请使用支付宝扫码付款" : "请使用微信扫码付款";
            // Polling starts only once the QR code is on screen.
            _pollTimer.Start();
        }
        catch (Exception ex)
        {
            PayQrImage.Visibility = Visibility.Collapsed;
            PayStatusText.Text = ex.Message;
        }
        finally
        {
            WechatPayBtn.IsEnabled = AlipayBtn.IsEnabled = true;
        }
    }

    private static BitmapImage RenderQr(string content)
    {
        using var generator = new QRCodeGenerator();
        // Encodes at error-correction level M and renders PNG bytes at 8 pixels per module.
        using var data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(8);
        var bitmap = new BitmapImage();
        using var stream = new MemoryStream(png);
        bitmap.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the MemoryStream can be disposed on
        // return; Freeze makes the bitmap immutable and usable from other threads.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    private async Task CheckPaymentOnceAsync()
    {
        // Skips the tick while a check is running, after payment, or when there is no order.
        if (_checking || _paid || string.IsNullOrEmpty(_orderNumber)) return;
        _checking = true;
        try
        {
            var result = await VipService.CheckPaymentAsync(Token, _orderNumber);
            // An unpaid result simply waits for the next tick.
            if (!result.Success) return;
            _paid = true;
            _pollTimer.Stop();
            var s = AppConfig.Settings;
            // Level and expiry are overwritten only when the server sends a positive level or a
            // time that parses.
            if (result.NewVipLevel > 0) s.VipLevel = result.NewVipLevel;
            if (DateTime.TryParse(result.VipExpireTime, out var expire)) s.VipExpireTime = expire;
            AppConfig.Save();
            _ = EntitlementService.RefreshAsync(true);
            FriendlyDialog.ShowMessage("支付成功", "会员已开通，感谢支持！", FriendlyDialogKind.Info, owner: this);
            // Setting DialogResult on a window shown with ShowDialog closes it, which runs
            // StopOrder through Closed; _paid is already true, so no close request goes to the
            // server.
            DialogResult = true;
        }
        catch
        {
            // 网络抖动：下次再查
        }
        finally { _checking = false; }
    }

    /// <summary>停止轮询；未支付的支付宝订单通知服务端关闭。</summary>
    private void StopOrder()
    {
        _pollTimer.Stop();
        // Only an unpaid Alipay order is closed on the server, and the call is not awaited.
        if (_alipayOrder && !_paid && _orderNumber.Length > 0)
            _ = VipService.CloseAlipayOrderAsync(_orderNumber);
        // Clearing both fields makes any later tick return early.
        _alipayOrder = false;
        _orderNumber = string.Empty;
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();
}
