/*
 * A modal purchase window for one order. The constructor accepts the order's provider URL only if
 * it is a PayPal checkout link or a WeChat Pay link. For WeChat it shows a QR code; for PayPal it
 * shows a button that opens the URL in the browser. Once loaded, it polls the commerce session
 * every three seconds for about fifteen seconds. It closes itself when a result arrives, and
 * otherwise leaves a status message. Closing the window cancels the shared lifetime token, which
 * ends the pending delay.
 */
using LandeNo.Security.Contracts;
using LandeNo.Security.Entitlements;
using QRCoder;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LandeNo.Screenshot.App;

internal sealed class NativePurchaseWindow : Window
{
    private readonly Image qr = new() { Width = 256, Height = 256, Stretch = Stretch.Uniform };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    private readonly System.Threading.CancellationTokenSource lifetime = new();
    private readonly LandeNo.Screenshot.Commerce.ICommerceSession session;
    private readonly PublicOrder order;
    private readonly bool english;
    private readonly Border qrFrame;
    private readonly bool paypal;
    /// <summary>
    /// Returns the English text when the english flag is set, else the Chinese text.
    /// </summary>
    private string L(string zh,string en)=>english?en:zh;
    public NativePurchaseWindow(Window owner, LandeNo.Screenshot.Commerce.ICommerceSession session, PublicOrder order, bool english,PurchaseActivationStep initial)
    {
        // Rejects a non-production session or a relative or unparsable CodeUrl by throwing, before
        // any field or UI is set up.
        if(!session.IsProduction||!Uri.TryCreate(order.CodeUrl,UriKind.Absolute,out var provider))throw new System.IO.InvalidDataException("INVALID_NATIVE_QR");
        // PayPal needs an exact https scheme, host and path, with no user info and no fragment; a
        // query string is still allowed.
        paypal=provider.Scheme=="https"&&provider.Host=="www.paypal.com"&&provider.AbsolutePath=="/checkoutnow"&&provider.UserInfo.Length==0&&provider.Fragment.Length==0;
        // WeChat needs the weixin scheme with the wxpay host and the bizpayurl path, under the
        // same user-info and fragment limits.
        var wechat=provider.Scheme=="weixin"&&provider.Host=="wxpay"&&provider.AbsolutePath=="/bizpayurl"&&provider.UserInfo.Length==0&&provider.Fragment.Length==0;
        if(!paypal&&!wechat)throw new System.IO.InvalidDataException("INVALID_PROVIDER_URL");
        this.session = session;
        this.order = order;
        this.english = english;
        Owner = owner;
        Icon = owner.Icon;
        Title = paypal?"PayPal · LandeNo Screenshot":L("微信支付 · LandeNo Screenshot","WeChat Pay · LandeNo Screenshot");
        Width = 420;Height = 540;ResizeMode = ResizeMode.NoResize;WindowStartupLocation = WindowStartupLocation.CenterOwner;ShowInTaskbar = false;
        ScreenshotVisuals.StyleWindow(this);
        var panel = new StackPanel{Margin=new Thickness(28)};Content=panel;
        panel.Children.Add(VisualChrome.Text("LandeNo Screenshot Premium",17,"text",true));
        var price=VisualChrome.Text(order.Price.Display,28,"text",true);
        price.Margin=new Thickness(0,10,0,14);
        panel.Children.Add(price);
        qrFrame=new Border{Background=Brushes.White,Padding=new Thickness(12),HorizontalAlignment=HorizontalAlignment.Center,Child=qr};
        panel.Children.Add(qrFrame);
        status.Margin=new Thickness(0,16,0,12);
        panel.Children.Add(status);
        // This is the WeChat wording by default; the PayPal branch below replaces it.
        status.Text=L("请用手机微信扫一扫。付款以服务端确认为准。",
            "Scan with WeChat on your phone. Payment requires server confirmation.");
        if(paypal)
        {
            HideQr();
            var browser=VisualChrome.Action(L("在浏览器打开 PayPal","Open PayPal in browser"),"check",
                ()=>System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(order.CodeUrl){UseShellExecute=true}),false);
            // Children are title, price, QR frame and status, so index 2 puts the button just
            // below the price.
            panel.Children.Insert(2,browser);
            status.Text=L("通过 PayPal 完成付款，授权以服务端确认为准。请勿重复付款。",
                "Complete payment with PayPal. Authorization requires server confirmation. Do not pay twice.");
        }
        var close = VisualChrome.Action(L("关闭","Close"),"undo",Close,false);
        close.IsCancel=true;panel.Children.Add(close);
        // The QR is drawn only for WeChat, when the initial step is a notice not yet Paid and the
        // order has not expired; every other case collapses the frame.
        if(initial.Kind!=PurchaseActivationStepKind.Notice||string.Equals(initial.PaymentState,"Paid",StringComparison.Ordinal))
            HideQr();
        else if(!paypal && order.ExpiresUtc>DateTimeOffset.UtcNow)
            qr.Source=CreateQr(order.CodeUrl);
        else
            HideQr();
        Loaded += async (_,_) => await PollAsync();
        // Cancelling here interrupts the three-second delay in PollAsync.
        Closed += (_,_) => {
            lifetime.Cancel();
            qr.Source = null;
        };
    }
    private void HideQr()
    {
        qr.Source=null;
        qrFrame.Visibility=Visibility.Collapsed;
    }
    private async Task PollAsync()
    {
        // Polls land at about 0, 3, 6, 9, 12 and 15 seconds plus request time, so there are
        // roughly six before the deadline message.
        var deadline=DateTimeOffset.UtcNow+TimeSpan.FromSeconds(15);
        while(true)
        {
            PurchaseActivationStep next;
            try
            {
                next=await session.PollOrderAsync(order.OrderId);
                // Any step other than a notice means the QR is no longer payable, so it is hidden.
                if(next.Kind!=PurchaseActivationStepKind.Notice)HideQr();
            }
            catch(HttpRequestException)
            {
                status.Text=L("无法连接购买服务。请确认网络代理。","Cannot reach checkout. Check network/proxy settings.");
                return;
            }
            catch(InvalidOperationException ex) when(ex.Message=="UNAUTHORIZED")
            {
                status.Text=L("购买令牌已过期，请重新开始购买。","Purchase token expired. Please start checkout again.");return;
            }
            if(next.Kind==PurchaseActivationStepKind.Result)
            {Close();return;}
            // Any notice other than AWAITING_PAYMENT is shown as its raw code and stops polling.
            if(next.NoticeCode!="AWAITING_PAYMENT")
            {status.Text=next.NoticeCode;return;}
            if(DateTimeOffset.UtcNow>=deadline)
            {status.Text=L("如已付款，请稍后在商店进行恢复购买。","If you have paid, use Restore Purchases from the store in a moment.");return;}
            await Task.Delay(TimeSpan.FromSeconds(3),lifetime.Token);
        }
    }
    /// <summary>
    /// Builds a QR with error-correction level M at 12 pixels per module, dark on white with a
    /// quiet zone, decoded from the PNG bytes.
    /// </summary>
    private static BitmapImage CreateQr(string value)
    {
        using var data=QRCodeGenerator.GenerateQrCode(value,QRCodeGenerator.ECCLevel.M);
        using var code=new PngByteQRCode(data);
        using var stream=new System.IO.MemoryStream(code.GetGraphic(12,new byte[]{20,24,28,255},new byte[]{255,255,255,255},true));
        // OnLoad reads the pixels during EndInit, so the stream can be disposed afterwards; Freeze
        // makes the bitmap immutable.
        var image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.StreamSource=stream;image.EndInit();image.Freeze();return image;
    }
}
