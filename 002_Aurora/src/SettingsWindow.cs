/*
 * Builds a borderless settings dialog entirely in code and edits one GameSettings instance loaded
 * from root. Localized strings come from an embedded JSON resource, and each value is passed
 * through GameSettings.LocaleOverride. The constructor creates the fixed frame and then calls
 * Render, which rebuilds the navigation buttons and the form for the current page. Every control
 * writes straight back into values through a callback. Save persists values and closes with
 * DialogResult true, while the close button and Cancel close with false.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Aurora {
    /// <summary>
    /// Must be shown with ShowDialog, because the close and save handlers assign DialogResult, and
    /// WPF only allows that on a modal window.
    /// </summary>
    public sealed class SettingsWindow : Window {
        readonly string root;
        /// <summary>
        /// Shared by every control callback, which edits it in place, so Cancel does not undo
        /// changes; they are simply never saved.
        /// </summary>
        GameSettings values;
        /// <summary>
        /// Indexed first by language code and then by string key, and filled once in the
        /// constructor.
        /// </summary>
        Dictionary<string,Dictionary<string,string>> locales;
        /// <summary>
        /// The page field is an index into the four-entry pages array in Render (0 display, 1
        /// graphics, 2 audio, 3 language), and it picks which form Render builds.
        /// </summary>
        Grid form;StackPanel navigation;TextBlock heading;Button save,back,close;int page;
        /// <summary>
        /// True only while Render runs. Only the combo box handler checks it; the switch and slider
        /// handlers do not.
        /// </summary>
        bool rebuilding;

        /// <summary>
        /// Parses a CSS-style hex string. The eight-digit form is ARGB, so "#0023272A" has alpha 00
        /// and is fully transparent.
        /// </summary>
        Brush Color(string value){return (Brush)new BrushConverter().ConvertFromString(value);}

        /// <summary>
        /// Uses indexers, so a language code or key missing from locales throws
        /// KeyNotFoundException instead of falling back.
        /// </summary>
        string T(string key){return locales[values.language][key];}

        TextBlock Label(string text,double size=16,string color="#E8E3DA"){return new TextBlock{Text=text,FontSize=size,Foreground=Color(color),TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center};}

        Button Button(string text,string fill="#303639"){
            Button b=new Button{Content=text,Background=Color(fill),Foreground=Color("#F5EDE0"),BorderThickness=new Thickness(0),Padding=new Thickness(16,10,16,10),FontSize=15,Cursor=Cursors.Hand};
            // Replaces the default chrome with a rounded border. Hover and keyboard focus dim it
            // to 0.82 opacity and pressing dims it to 0.62, which gives the only visual feedback.
            b.Template=(ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>"+
                "<Border Name='face' Background='{TemplateBinding Background}' CornerRadius='7' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>"+
                "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='face' Property='Opacity' Value='0.82'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='face' Property='Opacity' Value='0.62'/></Trigger>"+
                "<Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='face' Property='Opacity' Value='0.82'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
            return b;
        }

        ComboBox Combo(string[] items,int index,Action<int> change){
            ComboBox combo=new ComboBox{Height=40,FontSize=15,Foreground=Color("#F0ECE5"),Background=Color("#303639"),VerticalContentAlignment=VerticalAlignment.Center};
            // The selected index is set before the SelectionChanged handler is attached, so the
            // initial value does not call change.
            foreach(string item in items)combo.Items.Add(item);combo.SelectedIndex=index;
            // The popup must be named PART_Popup for ComboBox to manage it. The ToggleButton
            // covers the whole control and binds two-way to IsDropDownOpen, so a click anywhere
            // opens the list. The presenter and the arrow are not hit-testable, so clicks pass
            // through to it.
            combo.Template=(ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ComboBox'><Grid>"+
                "<Border Background='#303639' CornerRadius='7'/><ContentPresenter Content='{TemplateBinding SelectionBoxItem}' Margin='12,0,35,0' VerticalAlignment='Center' IsHitTestVisible='False'/>"+
                "<Path Data='M0,0 L5,5 L10,0' Stroke='#C8C4BD' StrokeThickness='1.5' HorizontalAlignment='Right' VerticalAlignment='Center' Margin='0,0,14,0' IsHitTestVisible='False'/>"+
                "<ToggleButton IsChecked='{Binding IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}' Focusable='False'><ToggleButton.Template><ControlTemplate TargetType='ToggleButton'><Border Background='Transparent'/></ControlTemplate></ToggleButton.Template></ToggleButton>"+
                "<Popup x:Name='PART_Popup' Placement='Bottom' IsOpen='{TemplateBinding IsDropDownOpen}' AllowsTransparency='True' Focusable='False'><Border Background='#303639' CornerRadius='7' Padding='4' MinWidth='200'><ScrollViewer MaxHeight='250'><ItemsPresenter/></ScrollViewer></Border></Popup></Grid></ControlTemplate>");
            Style itemStyle=new Style(typeof(ComboBoxItem));
            itemStyle.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(12,8,12,8)));
            itemStyle.Setters.Add(new Setter(Control.ForegroundProperty,Color("#EEE8DE")));
            itemStyle.Setters.Add(new Setter(Control.BackgroundProperty,Color("#303639")));
            // Highlighted and selected items share one accent background, so the keyboard or mouse
            // position and the current choice look the same in the list.
            itemStyle.Setters.Add(new Setter(Control.TemplateProperty,(ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ComboBoxItem'><Border Name='item' Background='{TemplateBinding Background}' CornerRadius='5' Padding='{TemplateBinding Padding}'><ContentPresenter/></Border>"+
                "<ControlTemplate.Triggers><Trigger Property='IsHighlighted' Value='True'><Setter TargetName='item' Property='Background' Value='#6E343B'/></Trigger><Trigger Property='IsSelected' Value='True'><Setter TargetName='item' Property='Background' Value='#6E343B'/></Trigger></ControlTemplate.Triggers></ControlTemplate>")));
            combo.ItemContainerStyle=itemStyle;
            // An index of -1 (no selection) is never forwarded, so callbacks can index arrays with
            // the value directly.
            combo.SelectionChanged+=delegate{if(!rebuilding && combo.SelectedIndex>=0)change(combo.SelectedIndex);};
            return combo;
        }

        FrameworkElement Switch(bool value,Action<bool> change){
            CheckBox box=new CheckBox{IsChecked=value,Cursor=Cursors.Hand,VerticalAlignment=VerticalAlignment.Center};
            // Restyles a CheckBox as a sliding switch. When checked, the track takes the accent
            // colour and the thumb moves to the right.
            box.Template=(ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='CheckBox'><Grid Width='44' Height='24'><Border Name='track' Background='#4A5052' CornerRadius='12'/><Ellipse Name='thumb' Width='18' Height='18' Fill='#F0EAE0' HorizontalAlignment='Left' Margin='3'/></Grid>"+
                "<ControlTemplate.Triggers><Trigger Property='IsChecked' Value='True'><Setter TargetName='track' Property='Background' Value='#9B3036'/><Setter TargetName='thumb' Property='HorizontalAlignment' Value='Right'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
            // Separate Checked and Unchecked handlers turn the tri-state CheckBox events into a
            // plain bool for the callback.
            box.Checked+=delegate{change(true);};box.Unchecked+=delegate{change(false);};
            return box;
        }

        void Row(StackPanel panel,string label,FrameworkElement control){
            // The label takes the remaining width and the control a fixed 215-unit column, so
            // controls line up across rows.
            Grid grid=new Grid();grid.Margin=new Thickness(0,0,0,19);grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(215)});
            grid.Children.Add(Label(label));Grid.SetColumn(control,1);grid.Children.Add(control);panel.Children.Add(grid);
        }

        void Range(StackPanel panel,string text,int value,int min,int max,Action<int> change,bool percentage=false){
            StackPanel stack=new StackPanel();stack.Margin=new Thickness(0,0,0,24);
            Grid labels=new Grid();labels.Children.Add(Label(text));
            // Both the label and the number sit in one single-cell Grid, and right alignment
            // pushes the number to the far edge. For example, 40 with percentage set shows "40%".
            TextBlock number=Label(value+(percentage?"%":""),13,"#C5BBB0");number.HorizontalAlignment=HorizontalAlignment.Right;labels.Children.Add(number);
            stack.Children.Add(labels);
            // A tick frequency of 1 with snapping keeps the value on whole numbers, so the cast to
            // int in the handler does not drop fractions.
            Slider slider=new Slider{Minimum=min,Maximum=max,Value=value,TickFrequency=1,IsSnapToTickEnabled=true,Margin=new Thickness(0,10,0,0),Height=24};
            slider.Template=(ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Slider'><Grid>"+
                "<Border Height='4' Background='#41474A' CornerRadius='2' VerticalAlignment='Center'/><Track x:Name='PART_Track'><Track.DecreaseRepeatButton><RepeatButton Command='Slider.DecreaseLarge'><RepeatButton.Template><ControlTemplate><Border Height='4' Background='#B45B5E' CornerRadius='2' VerticalAlignment='Center'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.DecreaseRepeatButton>"+
                "<Track.Thumb><Thumb Width='16' Height='16'><Thumb.Template><ControlTemplate><Ellipse Fill='#F3EBDD'/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb><Track.IncreaseRepeatButton><RepeatButton Command='Slider.IncreaseLarge'><RepeatButton.Template><ControlTemplate><Border Background='Transparent'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.IncreaseRepeatButton></Track></Grid></ControlTemplate>");
            // The readout is updated before change runs, so the text always matches the value
            // handed to the settings.
            slider.ValueChanged+=delegate{int n=(int)slider.Value;number.Text=n+(percentage?"%":"");change(n);};
            stack.Children.Add(slider);panel.Children.Add(stack);
        }

        void Render(){
            // Rebuilds the whole window text and form each time, so it is also how a language
            // change is applied.
            rebuilding=true;
            // Font and launcher strings are reloaded on every call because they depend on
            // values.language.
            FontFamily=LauncherLocale.Font(root,values.language);
            LauncherLocale launcherText=LauncherLocale.Load(root,values.language);
            Title=T("title")+" · AURORA SKY2";
            close.ToolTip=launcherText.T("close_settings");AutomationProperties.SetName(close,launcherText.T("close_settings"));
            heading.Text=T("title");save.Content=T("save");back.Content=T("cancel");
            navigation.Children.Clear();
            string[] pages={"display","graphics","audio","language"};
            for(int i=0;i<pages.Length;i++){
                // A per-iteration copy is needed because a C# for loop shares one variable across
                // iterations. Without it, every click would see i as 4, and pages[4] would throw.
                int selected=i;
                // The current page gets the solid accent fill and the others a transparent one.
                Button b=Button(T(pages[i]),i==page?"#7F2C31":"#0023272A");
                b.HorizontalContentAlignment=HorizontalAlignment.Left;b.Margin=new Thickness(0,0,0,7);
                b.Click+=delegate{page=selected;Render();};
                navigation.Children.Add(b);
            }
            // The old form is discarded along with its controls and handlers, and a fresh
            // StackPanel is built from the current values.
            form.Children.Clear();StackPanel panel=new StackPanel();form.Children.Add(panel);
            TextBlock title=Label(T(pages[page]),21);title.Margin=new Thickness(0,0,0,26);panel.Children.Add(title);
            if(page==0){
                Row(panel,T("resolution"),Combo(GameSettings.Resolutions,values.resolution,n=>values.resolution=n));
                Row(panel,T("mode"),Combo(new[]{T("windowed"),T("fullscreen")},values.windowed?0:1,n=>values.windowed=n==0));
                panel.Children.Add(Label(T("display_note"),13,"#A8A9A8"));
            }
            if(page==1){
                Row(panel,T("particle"),Switch(values.particle!=0,v=>values.particle=v?1:0));
                // View distance is stored as 1 to 3 while combo indices are 0 to 2. For example,
                // view 3 selects index 2 ("high"), and picking index 0 stores 1.
                Row(panel,T("distance"),Combo(new[]{T("low"),T("medium"),T("high")},values.view-1,n=>values.view=n+1));
                Row(panel,T("shadow"),Switch(values.shadow!=0,v=>values.shadow=v?1:0));
                Row(panel,T("skill"),Switch(values.skill!=0,v=>values.skill=v?1:0));
                // Brightness runs from 1 to 9 in whole steps and shows no percent sign, unlike the
                // 0 to 100 audio sliders.
                Range(panel,T("brightness"),values.brightness,1,9,n=>values.brightness=n);
            }
            if(page==2){
                Range(panel,T("ambient"),values.ambient,0,100,n=>values.ambient=n,true);
                Range(panel,T("effects"),values.effects,0,100,n=>values.effects=n,true);
                Row(panel,T("bgm"),Switch(values.bgm!=0,v=>values.bgm=v?1:0));
                panel.Children.Add(Label(T("audio_note"),13,"#A8A9A8"));
            }
            if(page==3){
                // The display names and the code array must stay in the same order. An unknown
                // language gives IndexOf -1, which leaves the combo empty, although T would
                // already have thrown for it. Choosing an entry stores the code and re-renders in
                // the new language at once.
                Row(panel,T("language"),Combo(new[]{"ไทย","English","简体中文","Tiếng Việt"},Array.IndexOf(new[]{"TH","EN","CN","VI"},values.language),n=>{values.language=new[]{"TH","EN","CN","VI"}[n];Render();}));
                panel.Children.Add(Label(launcherText.T("settings_language_note"),13,"#A8A9A8"));
                TextBlock coverage=Label(launcherText.T("settings_coverage"),13,"#D0B78D");
                coverage.Margin=new Thickness(0,24,0,0);panel.Children.Add(coverage);
            }
            rebuilding=false;
        }

        public SettingsWindow(string root,FontFamily font){
            this.root=root;values=GameSettings.Load(root);
            // The resource must exist and parse as language to key to text; a missing stream or
            // bad JSON makes construction fail.
            using(System.IO.Stream stream=typeof(SettingsWindow).Assembly.GetManifestResourceStream("Aurora.SettingsLocales"))using(System.IO.StreamReader reader=new System.IO.StreamReader(stream))locales=Json.Read<Dictionary<string,Dictionary<string,string>>>(reader.ReadToEnd());
            // Only these four codes get overrides, and each must exist in the resource. The keys
            // are copied into a list first, so values are written while enumerating the copy
            // rather than the dictionary's own key collection.
            foreach(string language in new[]{"TH","EN","CN","VI"})foreach(string key in new List<string>(locales[language].Keys))locales[language][key]=GameSettings.LocaleOverride(root,language,key,locales[language][key]);
            // With no window style and a transparent background, the rounded Border below forms
            // the visible window edge. This title is replaced as soon as Render runs.
            Title="AURORA SKY2 · Settings";Width=740;Height=550;WindowStyle=WindowStyle.None;AllowsTransparency=true;Background=Brushes.Transparent;ResizeMode=ResizeMode.NoResize;WindowStartupLocation=WindowStartupLocation.CenterOwner;
            ShowInTaskbar=false;FontFamily=font;
            Border border=new Border{Background=Color("#212629"),CornerRadius=new CornerRadius(14)};Content=border;
            Grid outer=new Grid{Margin=new Thickness(28,22,28,24)};border.Child=outer;
            outer.RowDefinitions.Add(new RowDefinition{Height=new GridLength(64)});outer.RowDefinitions.Add(new RowDefinition());outer.RowDefinitions.Add(new RowDefinition{Height=new GridLength(62)});
            Grid header=new Grid{Background=Brushes.Transparent};outer.Children.Add(header);
            heading=Label("",26);header.Children.Add(heading);
            // Dragging starts only when the press lands on the header background or the heading,
            // so pressing the close button does not move the window.
            header.MouseLeftButtonDown+=delegate(object s,MouseButtonEventArgs e){if(e.OriginalSource==header || e.OriginalSource==heading)DragMove();};
            close=Button("","#303639");close.Width=34;close.Height=34;close.Padding=new Thickness(0);close.HorizontalAlignment=HorizontalAlignment.Right;close.VerticalAlignment=VerticalAlignment.Top;close.Background=Brushes.Transparent;
            close.Content=new Path{Data=Geometry.Parse("M 3,3 L 15,15 M 15,3 L 3,15"),Stroke=Color("#C8C3BB"),StrokeThickness=1.7,Width=18,Height=18};AutomationProperties.SetName(close,"Close settings");
            close.Click+=delegate{DialogResult=false;};header.Children.Add(close);
            Grid content=new Grid{Margin=new Thickness(0,10,0,12)};Grid.SetRow(content,1);outer.Children.Add(content);
            content.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(150)});content.ColumnDefinitions.Add(new ColumnDefinition());
            navigation=new StackPanel{Margin=new Thickness(0,0,20,0)};content.Children.Add(navigation);
            form=new Grid{Margin=new Thickness(22,3,0,0)};Grid.SetColumn(form,1);content.Children.Add(form);
            Grid footer=new Grid();Grid.SetRow(footer,2);outer.Children.Add(footer);
            footer.Children.Add(new Border{Background=Color("#343A3D"),Height=1,VerticalAlignment=VerticalAlignment.Top});
            TextBlock build=Label("AURORA SKY2",11,"#8E9292");build.VerticalAlignment=VerticalAlignment.Bottom;build.Margin=new Thickness(0,0,0,10);footer.Children.Add(build);
            StackPanel actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Bottom};
            footer.Children.Add(actions);
            // IsCancel makes Esc close with DialogResult false; IsDefault on save makes Enter
            // trigger saving.
            back=Button("","#303639");back.IsCancel=true;back.Margin=new Thickness(0,0,10,0);actions.Children.Add(back);
            save=Button("","#982F35");save.IsDefault=true;actions.Children.Add(save);
            save.Click+=delegate{
                // DialogResult is set only after Save returns, so a failed save keeps the dialog
                // open and shows a localized error message instead.
                try{values.Save(root);DialogResult=true;}
                catch(Exception ex){MessageBox.Show(this,LauncherLocale.Load(root,values.language).Error(ex,"settings"),T("title"),MessageBoxButton.OK,MessageBoxImage.Error);}};
            // Called last because Render writes to close, heading, save, back, navigation and
            // form, which must all exist by then.
            Render();
        }
    }
}
