/*
 * Builds the contents of the player's popup menus. FillMenu clears the list and the _menuRows
 * collection, then switches on the _menu key to write a heading through Head and rows through Row
 * and Section, or hands off to FillSpeed and FillMore. Each clickable row is also kept in
 * _menuRows, which SubByKey and the speed buttons read back. Most row clicks call CloseMenu(true)
 * first and then, when something actually changes, Busy and a call on _s. Rows that lead to
 * another menu call OpenMenu instead, and Head adds a back button whenever _menuParent is set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Media.Immutable;
using Brivebex.Core;
using static Brivebex.Player.Mpv;
using Brivebex.UI.Controls;

namespace Brivebex.UI.Player;

public sealed partial class PlayerOverlay : Window
{
    /// <summary>
    /// Rebuilds the heading from scratch. The back button appears only while _menuParent is
    /// non-null and calls BackToParent(false). The right-hand text goes in the Auto column and is
    /// added only when it is non-empty.
    /// </summary>
    private void Head(string caps,string right="")
    {
        _menuHead.Children.Clear();
        var g=new Grid{ ColumnDefinitions=new ColumnDefinitions("*,Auto"),Margin=new Thickness(Pk.P(20)+Pk.P(8),Pk.P(6),Pk.P(20)+Pk.P(8),Pk.P(14)-Pk.P(8))};
        var left=new StackPanel{ Orientation=Orientation.Horizontal,Spacing=Pk.P(10)};
        if(_menuParent!=null)
        {
            var back=new PlButton{Width=Pk.P(30),Height=Pk.P(30),CornerRadius=new CornerRadius(Pk.P(15)),Base=Brushes.Transparent,Focusable=false,HotScale=1,Margin=new Thickness(-Pk.P(8),-Pk.P(6),0,-Pk.P(6))};
            back.Child=Pk.Icon("back",18);ToolTip.SetTip(back,"Назад");
            back.Click+=()=>BackToParent(false);
            left.Children.Add(back);
        }
        left.Children.Add(Pk.Caps(caps,15,.55));
        g.Children.Add(left);
        if(right!="")
        {
            var r=Pk.T(15,FontWeight.SemiBold,.45,true);r.Text=right;
            Grid.SetColumn(r,1);g.Children.Add(r);
        }
        _menuHead.Children.Add(g);
    }

    /// <summary>
    /// Makes one menu row in four columns: leading icon or check mark, label, optional meta text,
    /// optional chevron. The row is added to both _menuList and _menuRows, and then returned.
    /// </summary>
    private PlButton Row(string label,string meta,bool sel,string icon,bool chev,Action act,bool enabled=true,string key=null)
    {
        var b=new PlButton{Height=Pk.P(64),CornerRadius=new CornerRadius(Pk.P(18)),Padding=new Thickness(Pk.P(20), 0)};
        b.Base=Brushes.Transparent;b.HotScale=1.03;b.HotShadow=Pk.RowHotShadow;b.Chevron=chev;
        b.IsEnabled=enabled;b.Cursor=enabled?new Cursor(StandardCursorType.Hand):Cursor.Default;
        b.Margin= RowGap;
        var g=new Grid{ ColumnDefinitions=new ColumnDefinitions("Auto,*,Auto,Auto"),VerticalAlignment=VerticalAlignment.Center};
        // When there is no icon and no selection, the lead panel stays empty but keeps its 24
        // width, so labels line up with the checked rows. A given icon takes precedence over the
        // check mark.
        var lead=new Panel{Width=icon!=null?Pk.P(26):Pk.P(24),Margin=new Thickness(0,0,Pk.P(16),0)};
        if(icon!=null)lead.Children.Add(Pk.Icon(icon,26));
        else if(sel)lead.Children.Add(Pk.Icon("check",24));
        g.Children.Add(lead);
        var name=Pk.T(21,sel?FontWeight.Bold:FontWeight.SemiBold,1);name.Text=label;Grid.SetColumn(name,1);g.Children.Add(name);
        if(!string.IsNullOrEmpty(meta))
        {
            // Meta text gets a wider limit (380 instead of 210) only in the "source" and "copyask"
            // menus.
            var mt=Pk.T(17,FontWeight.Medium,.55,true);mt.Text=meta;mt.MaxWidth=_menu is "source" or "copyask" ? Pk.P(380) : Pk.P(210);
            mt.Margin=new Thickness(Pk.P(16),0,0,0);
            Grid.SetColumn(mt,2);g.Children.Add(mt);
        }
        if(chev){var c=Pk.Icon("chevr",20);c.Opacity=.55;c.Margin=new Thickness(Pk.P(10),0,-Pk.P(4),0);
            Grid.SetColumn(c,3);g.Children.Add(c);}
        b.Child=g;
        // Tag "sel" and the "row-"+key name let a row be found again after it has been built.
        if(sel)b.Tag="sel";
        if(key!=null)b.Name="row-"+key;
        b.Click+=act;_menuList.Children.Add(b);
        _menuRows.Add(b);
        return b;
    }
    /// <summary>
    /// Adds a caption to the list only; it is not put in _menuRows, so it is never counted as a
    /// row.
    /// </summary>
    private void Section(string text){
        var s=Pk.Caps(text,14,.45);
        s.Margin=new Thickness(Pk.P(20),Pk.P(12),Pk.P(20),Pk.P(4));
        _menuList.Children.Add(s);
    }

    private void FillMenu()
    {
        if(_menu==null||_menuList==null)return;
        // Both collections are cleared, so calling FillMenu again, as the speed buttons do,
        // replaces the rows instead of appending to them.
        _menuList.Children.Clear();_menuRows.Clear();
        var r=_s.Request;
        switch(_menu)
        {
            case "voice":
            {
                // With no Streams, the list is empty and the heading count reads "0".
                var vl=r.Streams?.Voices??new();
                Head("Озвучка",vl.Count.ToString(CultureInfo.InvariantCulture));
                foreach(var v in vl)Row(v.Name,VoiceMeta(v),v==_s.CurrentVoice,null,false,
                    ()=>{CloseMenu(true);if(v==_s.CurrentVoice)return;Busy("Переключаем озвучку");_s.SwitchVoice(v);});
                var vc=_s.CurrentVoice;
                // The source entry is shown only when the current voice has more than one variant.
                if(vc!=null&&vc.Variants is{Count:>1})
                {
                    // A pin of zero or less shows "Авто". Otherwise it shows the N of the variant
                    // whose Server equals the pin, or "—" if no variant matches. For example, pin
                    // 3 with servers {1,3} numbered 1 and 2 gives "Источник 2".
                    var srcMeta=_s.SourcePin<=0?"Авто"
                        :"Источник "+(vc.Variants.FirstOrDefault(c=>c.Server==_s.SourcePin)?.N.ToString(CultureInfo.InvariantCulture)??"—");
                    Row("Источник",srcMeta,false,null,true,
                        ()=>OpenMenu("source",_voice,true,"voice"),key:"source");
                }
                break;
            }
            case "source":
            {
                var vc=_s.CurrentVoice;
                Head("Источник");
                // The Auto row is marked selected only when SourcePin is exactly 0.
                Row("Авто","рекомендуем",_s.SourcePin==0,null,false,
                    ()=>{CloseMenu(true);Busy("Переключаем источник");_s.PickSource(0);});
                // The playing variant is found from the current voice and the request Url; it is
                // null when there is no current voice.
                var playing=vc==null?null:VoiceCopies.CopyOf(vc,_s.Request.Url);
                foreach(var c in vc?.Variants??new())
                    Row($"Источник {c.N}"+(c==playing?" · играет":""),VoiceCopies.Meta(c,_s.CurrentQuality),_s.SourcePin==c.Server,null,false,
                        ()=>{CloseMenu(true);if(c==playing&&_s.SourcePin==c.Server)return;Busy("Переключаем источник");_s.PickSource(c.Server);});
                break;
            }
            case "copyask":
                Head("Источник не отвечает");
                Row("Включить другой источник","может быть другая студия",false,null,false,
                    ()=>{CloseMenu(true);Busy("Включаем запасной источник");_s.AcceptCopy();});
                Row("Выбрать озвучку",null,false,null,false,
                    ()=>{_s.DeclineCopy();if((_s.Request.Streams?.Voices.Count??0)>1)OpenMenu("voice",_voice,true,null);else CloseMenu(true);});
                break;
            case "quality":
            {
                // Quality keys are sorted best-first by VoiceOption.QualityRank. With no current
                // voice the list is empty.
                var qs=(_s.CurrentVoice?.ByQuality.Keys??Enumerable.Empty<string>()).OrderByDescending(VoiceOption.QualityRank).ToList();
                Head("Качество",qs.Count.ToString(CultureInfo.InvariantCulture));
                foreach(var q in qs)Row(q=="auto"?"Авто":q,QMeta(q),q==_s.CurrentQuality,null,false,
                    ()=>{CloseMenu(true);if(q==_s.CurrentQuality)return;Busy("Меняем качество");_s.SwitchQuality(q);});
                break;
            }
            case "speed":
                FillSpeed();
                break;
            case "subs":
            {
                var subs=_s.Tracks.Where(t=>t.Type=="sub").ToList();
                Head("Субтитры",subs.Count>0?subs.Count.ToString(CultureInfo.InvariantCulture):"");
                // The off row counts as selected when no subtitle track is selected, and it passes
                // id 0.
                Row("Выкл",null,!subs.Any(t=>t.Selected),null,false,()=>{CloseMenu(true);_s.SetSubtitle(0);});
                foreach(var t in subs)
                {
                    var (name,meta)=SplitLabel(_s.TrackLabel(t));
                    Row(name,meta,t.Selected,null,false,()=>{CloseMenu(true);_s.SetSubtitle(t.Id);});
                }
                break;
            }
            case "audio":
            {
                Head("Звук");
                Row("Без звука",null,_s.Muted,null,false,()=>{CloseMenu(true);_s.ToggleMute();});
                var au=_s.Tracks.Where(t=>t.Type=="audio").ToList();
                // The track section appears only with two or more audio tracks; the mute row is
                // always shown.
                if(au.Count>1)
                {
                    Section("Дорожка");
                    foreach(var t in au)
                    {
                        var (name,meta)=SplitLabel(_s.TrackLabel(t));
                        Row(name,meta,t.Selected,null,false,()=>{CloseMenu(true);_s.SetAudio(t.Id);});
                    }
                }
                break;
            }
            case "ytaudio":
                Head("Дорожка",r.YtAudio.Count.ToString(CultureInfo.InvariantCulture));
                foreach(var t in r.YtAudio)
                    Row(t.Name,t.Original?"оригинал":null,t.Lang==r.YtAudioLang,null,false,
                        ()=>{CloseMenu(true);if(t.Lang==r.YtAudioLang)return;Busy("Переключаем дорожку");_s.SwitchYtAudio(t);});
                break;
            case "nextmode":
                Head("Следующая серия");
                for(var i=0;i<PlayerSession.NextModes.Length;i++)
                {
                    // The index is copied into mode because a for-loop variable is shared across
                    // iterations. Without the copy, every lambda would see the final value,
                    // NextModes.Length.
                    var mode=i;var m=PlayerSession.NextModes[i];
                    Row(m,null,i==PlayerSession.AutoNextMode,null,false,
                        ()=>{CloseMenu(true);PlayerSession.AutoNextMode=mode;ShowToast("Следующая серия: "+m);});
                }
                break;
            case "more":
                FillMore();
                break;
            case "channels":
            {
                // cur is -1 when there is no channel or it is not in the list.
                var chs=r.ChannelList??new List<TvChannel>();var cur=r.Channel!=null?chs.IndexOf(r.Channel):-1;
                Head("Каналы",chs.Count.ToString(CultureInfo.InvariantCulture));
                // Lists over 150 channels show a window of up to 121 rows, starting 60 before the
                // current one. With 300 channels and cur 100 the range is 40..160. With cur 290 it
                // is 230..299, only 70 rows. With cur -1 it is 0..120.
                var ci=chs.Count>150?Math.Max(0,cur-60):0;var ct=chs.Count>150?Math.Min(chs.Count,ci+121):chs.Count;
                PlButton curB=null;
                for(var k=ci;k<ct;k++)
                {
                    // Copied for the closure for the same reason as mode above. The shown number
                    // k+1 is the one-based position in the full list.
                    var i=k;
                    var b=ChannelRow(k+1,chs[k].Name,k==cur,
                        ()=>{CloseMenu(true);if(i==cur)return;Busy("Переключаем канал");_s.PlayChannel(chs[i]);});
                    if(k==cur)curB=b;
                }
                // The current row is centered only when it falls inside the window.
                if(curB!=null)CenterRow(curB);
                break;
            }
            case "program":
                FillProgram();
                break;
        }
    }

    private void FillMore()
    {
        var r=_s.Request;
        // Live and archive requests hide the audio and next-episode entries.
        var tvish=r.IsLive||r.IsArchive;
        Head("Ещё");
        if(r.IsLive)
        {
            if(_s.Tracks.Any(t=>t.Type=="sub"))
                Row("Субтитры",SubsLabel(),false,"subs",true,()=>OpenMenu("subs",_more,SubByKey(),"more"),key:"subs");
        }
        var au=_s.Tracks.Where(t=>t.Type=="audio").ToList();
        if(!tvish&&au.Count>1)
        {
            var muted=_s.Muted;var sel=au.FirstOrDefault(t=>t.Selected);
            // Meta shows "Без звука" when muted, else the shortened label of the selected track,
            // else an empty string.
            Row("Звук",muted?"Без звука":sel!=null?Short(_s.TrackLabel(sel)):"",false,"sound",true,()=>OpenMenu("audio",_more,SubByKey(),"more"),key:"audio");
        }
        if(r.YtAudio.Count>1)
        {
            var cur=r.YtAudio.FirstOrDefault(t=>t.Lang==r.YtAudioLang);
            Row("Дорожка",cur?.Name,false,"voice",true,()=>OpenMenu("ytaudio",_more,SubByKey(),"more"),key:"ytaudio");
        }
        // Next-episode appears for "tv" requests, or for torrents with a following file.
        if(!tvish&&(r.Type=="tv"||(r.IsTorrent&&_s.HasNextTorrentFile)))
            Row("Следующая серия",NextModeShort(PlayerSession.AutoNextMode),false,"next",true,
                ()=>OpenMenu("nextmode",_more,SubByKey(),"more"),key:"nextmode");
        Row("Статистика",_stats?"Вкл":"Выкл",false,"stats",false,()=>{CloseMenu(true);SetStats(!_stats);});
    }

    /// <summary>
    /// True if any row currently in _menuRows has ByKey set.
    /// </summary>
    private bool SubByKey()=>_menuRows.Any(b=>b.ByKey);

    /// <summary>
    /// 0 and 1 have their own labels; any other value reads "Выкл".
    /// </summary>
    private static string NextModeShort(int m)=>m switch{0=>"С титров",1=>"В конце",_=>"Выкл"};
    private void FillSpeed()
    {
        // Makes a step button whose enabled state uses bounds with slack. For example, at speed
        // 0.25 minus is disabled (not above .251), and at 3.0 plus is disabled (not below 2.999).
        PlButton Step(string glyph,int dir,string tip)
        {
            var g=Pk.T(26,FontWeight.Medium,1);g.Text=glyph;g.HorizontalAlignment=HorizontalAlignment.Center;
            var b=new PlButton{Width=Pk.P(60),Height=Pk.P(52),CornerRadius=new CornerRadius(Pk.P(16)),Base=Cards.Brush("#12FFFFFF")};
            b.Child=g;b.IsEnabled=dir<0?_s.Speed>.251:_s.Speed<2.999;ToolTip.SetTip(b,tip);
            // ByKey is read before FillMenu rebuilds the rows, because the rebuild replaces this
            // button. Focus is then posted at Loaded priority and finds the new button by its
            // name, "step-1" or "step1".
            b.Click+=()=>{var byKey=b.ByKey;_s.NudgeSpeed(dir);FillMenu();
                if(byKey)Dispatcher.UIThread.Post(()=>FocusRow(_menuRows.FirstOrDefault(n=>n.Name=="step"+dir)),DispatcherPriority.Loaded);};
            b.Name="step"+dir;_menuRows.Add(b);
            return b;
        }
        Head("Скорость");
        double[] speeds={0.5,0.75,1.0,1.25,1.5,1.75,2.0};
        // Presets match the current speed within .001, so a value reached by nudging, such as 1.0,
        // still shows as selected.
        foreach(var x in speeds)
            Row(SpeedLabel(x),Math.Abs(x-1)<.001?"обычная":null,Math.Abs(_s.Speed-x)<.001,null,false,
                ()=>{CloseMenu(true);_s.SetSpeed(x);});
        var panel=new Grid{ ColumnDefinitions=new ColumnDefinitions("Auto,*,Auto"),Margin=new Thickness(Pk.P(12),Pk.P(10),Pk.P(12),Pk.P(2))};
        var minus=Step("−",-1,"Медленнее на 0.05");
        var plus=Step("+",1,"Быстрее на 0.05");
        var cur=Pk.T(20,FontWeight.Bold,1,true);cur.Text=SpeedLabel(_s.Speed);
        cur.HorizontalAlignment=HorizontalAlignment.Center;
        // minus stays in the default column 0, with the speed label between the two buttons.
        Grid.SetColumn(cur,1);Grid.SetColumn(plus,2);
        panel.Children.Add(minus);panel.Children.Add(cur);panel.Children.Add(plus);
        _menuList.Children.Add(new Border{Height=1,Background=Cards.Brush("#14FFFFFF"),Margin=new Thickness(Pk.P(10),Pk.P(6),Pk.P(10),0)});
        _menuList.Children.Add(panel);
        // The reset row appears only when the speed is more than .001 away from 1.
        if(Math.Abs(_s.Speed-1)>.001)
            Row("Сбросить",null,false,null,false,()=>{CloseMenu(true);_s.SetSpeed(1);});
    }

}
