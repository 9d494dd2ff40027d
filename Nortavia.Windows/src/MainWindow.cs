/*
 * Builds several pages of the main window by adding controls to the shared Page panel, and drops
 * late async results by comparing a captured pageEpoch with the current one after each await. The
 * connection check captures a fixed report into a draft whose receipt moves through states such as
 * Local, Sending, Received and Unconfirmed. After every state change the page rebuilds
 * itself by calling Diagnostics again. The news page loads notifications ten per page and marks an
 * item read when its detail opens. The privacy and about pages are static, and the about page
 * reads license files from the application folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Nortavia.Core;

namespace Nortavia.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Renders or refreshes the connection check page. The header and checklist are built only when
    /// the page is not yet shown for this owner; otherwise every child from diagnosticLogStart
    /// onward is removed, so repeated calls replace just the log card, buttons and history.
    /// </summary>
    void Diagnostics()
    {
        // A draft still waiting to be sent is dropped when the page is entered fresh, so reopening
        // captures a new report; drafts in other states are kept.
        var owner=DiagnosticOwner(); if(!diagnosticVisible&&diagnosticReceipt?.State==DiagnosticState.Local)
            diagnosticDraft=null;
        if(!diagnosticVisible||diagnosticPageOwner!=owner)
        {
            Back("连接诊断",()=>diagnosticPage?.Back());Heading("CONNECTION CHECK","看看连接状况。");
            AddConnectionChecklist();
            // Marks where the log section begins, so the refresh branch can remove exactly the
            // rebuilt part.
            diagnosticLogStart=Page.Children.Count;
            diagnosticPageOwner=owner;
        }
        else Page.Children.RemoveRange(diagnosticLogStart,Page.Children.Count-diagnosticLogStart);
        // Recaptures when there is no draft (null?.Owner never equals owner) or when the draft
        // belongs to a different owner, so a payload is never shown under another owner's receipt.
        if(diagnosticDraft?.Receipt.Owner!=owner)
        {
            diagnosticDraft=DiagnosticDraft.Capture(owner,DiagnosticReport());
            diagnosticReceipt=diagnosticDraft.Receipt;
        }
        // The page helper acts on this render's draft and receipt even after the fields change,
        // and uses epoch to detect that the user has navigated away.
        var draft=diagnosticDraft;var receipt=diagnosticReceipt??draft.Receipt;
        var card=Card("诊断日志");card.Children.Add(Text(receipt.Id,16,true));
        var status=Text(receipt.Status,15,true);card.Children.Add(status);
        var page=diagnosticPage!;page.receipt=receipt;page.owner=owner;page.draft=draft;page.status=status;page.epoch=pageEpoch;
        // Shows the ticket number, or the server id when no ticket was issued.
        if(receipt.State==DiagnosticState.Received)card.Children.Add(Caption("服务端回执："+(receipt.TicketNo??receipt.ServerId)));
        card.Children.Add(new TextBox{Text=draft.Payload,IsReadOnly=true,Height=230,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,FontFamily=new("Consolas"),FontSize=12});
        card.Children.Add(Caption("预览内容生成后保持不变。包含版本、断线前后事件、连接阶段与脱敏错误；不包含节点地址、凭据或访问内容。确认发送后关联当前账户。"));
        Page.Children.Add(Button("复制诊断编号",page.Copy,false));
        var generate=Button("重新生成诊断",page.Rebuild,false);
        // Disabled during a send, so the payload in flight cannot be replaced.
        generate.IsEnabled=receipt.State!=DiagnosticState.Sending;
        Page.Children.Add(generate);
        // Only a local draft can be sent; the send saves the receipt before and after the request.
        if(receipt.State==DiagnosticState.Local)Page.Children.Add(Button("发送诊断结果",page.Send,true));
        // An unconfirmed send is checked against the ticket list instead of being resubmitted.
        if(receipt.State==DiagnosticState.Unconfirmed)Page.Children.Add(Button("核对接收状态",page.Verify,true));
        Page.Children.Add(Caption("发送中断或没有回执时，接收状态为未确认；核对只读取记录，不会重复提交。"));
        try
        {
            // Any failure while reading history is caught below and shown as a caption, so the
            // rest of the page stays usable.
            var history=DiagnosticHistory.History(owner);
            if(history.Count>0)
            {
                var historyCard=Card("最近诊断记录");
                foreach(var item in history)
                {
                    historyCard.Children.Add(Text(item.Id,13,true));
                    historyCard.Children.Add(Caption($"{item.Created.ToLocalTime():g} · {item.Status}{(item.State==DiagnosticState.Received?" · "+(item.TicketNo??item.ServerId):"")}"));
                    // The current receipt is skipped here because it has its own check button
                    // above.
                    if(item.State==DiagnosticState.Unconfirmed&&item.Id!=receipt.Id)historyCard.Children.Add(Button("核对 "+item.Id,new ReceiptCheck{captured=item,page=page}.Check,false));
                }
            }
        }
        catch(Exception){Page.Children.Add(Caption("本地回执记录暂不可读；发送前必须先成功保存记录。"));}
    }
    async Task Notifications(){await NotificationsPage(notificationPage);}
    async Task NotificationsPage(int number)
    {
        // Page numbers outside 1 to 100000 are ignored, which also keeps the previous button inert
        // at page 1.
        if(number<1||number>100000)return;
        Back("公告与通知",null);Heading("NEWS & UPDATES","有消息，告诉你。");
        if(preview){Page.Children.Add(Caption("暂无公告与通知"));return;}
        var epoch=pageEpoch;
        var result=await api.Request("/api/user/notifications?page="+number,"GET",null,lifetime.Token);
        // Drops the reply if the user left the account tab (tab 3) or the page was replaced while the
        // request ran.
        if(tab!=3||pageEpoch!=epoch)return;
        // The server either pages itself, returning page and hasMore, or sends the full list,
        // which is then sliced here: page 3 shows items 20–29, and next is enabled only if 30 <
        // item count.
        var pageAware=result.TryGetProperty("page",out _);
        // A paged reply for a different page throws rather than showing items under the wrong
        // number.
        if(pageAware&&result.GetProperty("page").GetInt32()!=number)throw new InvalidDataException("NOTIFICATION_PAGE");
        // Stored only after validation, so Notifications and the detail page's Back return to the
        // last page that loaded.
        notificationPage=number;
        // Cloned so the elements stay usable beyond the lifetime of the response's JSON document.
        var items=result.GetProperty("items").EnumerateArray().Select(j=>j.Clone()).ToArray();
        var visible=pageAware?items:items.Skip((number-1)*10).Take(10).ToArray();
        if(visible.Length==0)Page.Children.Add(Caption("暂无公告与通知"));
        foreach(var item in visible)
        {
            var captured=item.Clone();var card=Card(null);
            var body=new StackPanel();body.Children.Add(Text(PropertyText(item,"title"),17,true));body.Children.Add(Caption(PropertyText(item,"createdAt").Split('T')[0]));
            // An empty readAt means unread and gets an amber dot; the transparent fill keeps
            // unread and read rows aligned.
            var dot=new Ellipse{Width=7,Height=7,Fill=PropertyText(item,"readAt").Length==0?Brush("Amber"):Brushes.Transparent,VerticalAlignment=VerticalAlignment.Top};
            var display=Row(dot,body,12);display.ColumnDefinitions[0].Width=GridLength.Auto;display.ColumnDefinitions[1].Width=new(1,GridUnitType.Star);
            card.Children.Add(Plain(Row(display,Icon("chevron",12,"Muted"),12),()=>NotificationDetail(captured)));
        }
        var previous=Button("上一页",()=>NotificationsPage(number-1),false);previous.IsEnabled=number>1;
        var next=Button("下一页",()=>NotificationsPage(number+1),false);next.IsEnabled=pageAware?result.GetProperty("hasMore").GetBoolean():number*10<items.Length;
        Page.Children.Add(Row(previous,next,12));
        Page.Children.Add(Caption($"第 {number} 页"));
    }
    async Task NotificationDetail(JsonElement item)
    {
        // Only letters, digits, underscore and hyphen are allowed before the id goes into the
        // request path; anything else throws.
        var id=PropertyText(item,"id");if(!Regex.IsMatch(id,"^[A-Za-z0-9_-]+$"))throw new InvalidDataException("NOTIFICATION_ID");
        Back("消息详情",()=>Notifications());Page.Children.Add(Text(PropertyText(item,"title"),22,true));Page.Children.Add(Caption(PropertyText(item,"createdAt").Split('T')[0]));
        if(preview)return;
        // Items that already carry content are used as they are; otherwise the detail is fetched
        // by id.
        var epoch=pageEpoch;var detail=item.TryGetProperty("content",out _)?item:await api.Request("/api/user/notifications/"+id,"GET",null,lifetime.Token);
        if(pageEpoch!=epoch)return;
        // PATCH marks the item read only when readAt is empty, and the epoch is checked again
        // afterwards.
        if(PropertyText(detail,"readAt").Length==0)await api.Request("/api/user/notifications","PATCH",new{id},lifetime.Token);
        if(pageEpoch!=epoch)return;
        Page.Children.Add(new TextBox{Text=PropertyText(detail,"content"),IsReadOnly=true,TextWrapping=TextWrapping.Wrap,BorderThickness=new(0),Background=Brushes.Transparent,FontSize=17});
    }
    /// <summary>
    /// Builds key=value header lines in which a missing runtime yields NONE and zero counters, then
    /// appends the tunnel and protocol sections and hands them with ConnectionLog to
    /// DiagnosticDraft.Report. Any proxy first records its transfers, tagged CAPTURE.
    /// </summary>
    string DiagnosticReport() 
    {diagnosticProxy?.RecordTransfers("CAPTURE");return DiagnosticDraft.Report($"NortaVia native Windows 1.1.40\ndiagnosticSchema=2\ntunRequested={guardCapture.Tun}\nsystemProxyRequested={guardCapture.SystemProxy}\nosBuild={Environment.OSVersion.Version}\nstate={phase}\nlastEvent={runtime?.Code??"NONE"}\nreceived={runtime?.Received??0}\nsent={runtime?.Sent??0}\n"+TunnelDiagnostics.Report(runtime)+ProtocolCapabilities.Report(selected),ConnectionLog);
    }
    /// <summary>
    /// A static list of title and description pairs, each rendered as a heading followed by body
    /// text.
    /// </summary>
    void Privacy(){Back("隐私与安全",null);Heading("PRIVACY","把安全放在心上。","只在确认服务身份后发送账户信息。");foreach(var(t,d)in new[]{("账户与用量","邮箱用于登录验证，用量记录用于计算额度与费用，登录安全记录用于保护账户。客服信息用于处理你提交的问题。"),("分流与 DNS","智能分流根据国内域名与 IP 规则选择直连，其余流量默认经过 VPN。系统 DNS 由连接引擎处理：国内域名向阿里公共 DNS（223.5.5.5）查询，其余经 VPN 向 Cloudflare DNS（1.1.1.1）查询。解析服务能看到查询域名及连接来源；App 不保存查询历史。全局守护使用代理路径。"),("本机进程用量","进程名称与流量统计只保存在本机，保留31天，不上传进程列表、统计明细、目的地址或数据包正文。"),("规则数据","GEO 数据来自服务端提供的 MetaCubeX/meta-rules-dat 及其上游，不属于我方原创数据；来源与许可见软件与数据来源。"),("设备安全","账户会话和订阅快照使用 Windows DPAPI 按当前用户加密保存在本机；密码不保存在 App 内。诊断摘要不记录凭据和数据包正文。")}){Page.Children.Add(Text(t,22,true));Page.Children.Add(Text(d));}}
    /// <summary>
    /// Each license file is read from the native folder under the application base directory; a
    /// missing file shows just its name.
    /// </summary>
    void About(){Back("关于青松",null);Page.Children.Add(DogMark(78));Heading("NORTAVIA","安心相随。","版本 1.1.40");Page.Children.Add(Text("由青松 自主开发界面、账户业务、连接引擎与 Windows 平台接入层。"));Page.Children.Add(Text("软件与数据来源",22,true));Page.Children.Add(Text("本版本使用微软 .NET / WPF、MsQuic 平台运行库（含 OpenSSL）及 Wintun 虚拟网卡驱动，未集成第三方 VPN 内核。国内分流使用的第三方规则数据保留其来源与许可说明。"));Page.Children.Add(Button("查看软件与数据说明",()=>{Back("软件与数据来源",About);foreach(var name in new[]{"LICENSE.txt","MSQUIC-LICENSE.txt","MSQUIC-OPENSSL-LICENSE.txt","MSQUIC-OPENSSL-NOTICES.txt"}){var path=System.IO.Path.Combine(AppContext.BaseDirectory,"native",name);Page.Children.Add(new TextBox{Text=File.Exists(path)?File.ReadAllText(path):name,IsReadOnly=true,TextWrapping=TextWrapping.Wrap,FontSize=12,FontFamily=new("Consolas"),BorderThickness=new(0)});}return Task.CompletedTask;},false));}
    /// <summary>
    /// Looks up an application resource by key; the cast throws if that resource is not a Brush.
    /// </summary>
    internal static Brush Brush(string key)=>(Brush)Application.Current.Resources[key];
}
