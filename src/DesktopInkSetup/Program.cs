/*
 * Runs the setup program. Main chooses between a self-test, a preview screenshot, an unattended
 * update, a relaunch from a temporary copy, or the interactive Wizard. The Wizard is a form that
 * steps from choosing to reviewing to done, and passes the chosen action to Engine.Install or
 * Engine.Uninstall. RunUpdate uses a named mutex so only one run proceeds, waits for the running
 * app to exit, reinstalls, and writes a result file. SelfTest drives Engine against a temporary
 * root and a GUID-named registry key to check install, repair, update, rollback, version guards
 * and each uninstall choice.
 */
using System;
using System.Collections.Generic; using System.IO; using System.Drawing; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Threading; using System.Windows.Forms; using Microsoft.Win32;
using Ink=DesktopInk;
namespace DesktopInkSetup {
public sealed class Wizard:Form {
 /// <summary>
 /// step is 0 while choosing, 1 while reviewing and 2 when done. mode holds the label from
 /// Engine.Mode and is reused as the first combo item and as the step-1 button text.
 /// </summary>
 readonly Engine engine; int step; string mode=null;
 ComboBox action=new ComboBox{ForeColor=Color.Black,BackColor=Color.White}; TextBox root=new TextBox(),review=new TextBox(); CheckBox desktop=new CheckBox(),settings=new CheckBox(),images=new CheckBox(),auth=new CheckBox(); Button next=new Button(),back=new Button(),browse=new Button(); Label heading=new Label(),body=new Label();
 /// <summary>
 /// Engine.Mode is read once here and can throw, for example on a downgrade. An exception here
 /// propagates to the catch in Main, which shows the message.
 /// </summary>
 public Wizard(Engine value,bool uninstall){engine=value; mode=engine.Mode(); Text="DesktopInk 一般向け セットアップ "+Ink.BuildProfile.Version; ClientSize=new Size(760,640); AutoScaleMode=AutoScaleMode.None; Font=new Font("Yu Gothic UI",10); BackColor=Color.FromArgb(24,28,39); ForeColor=Color.White; FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; StartPosition=FormStartPosition.CenterScreen; Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
  heading.Bounds=new Rectangle(28,20,704,45); heading.Font=new Font("Yu Gothic UI",18,FontStyle.Bold); heading.ForeColor=Color.FromArgb(164,150,255); Controls.Add(heading);
  body.Bounds=new Rectangle(30,75,700,110); Controls.Add(body);
  // The uninstall entry is added only when Installed returns non-null. With the uninstall flag
  // set, index 1 is chosen only if that entry exists; otherwise the install mode at index 0 is
  // chosen. Each selection change re-renders the form.
  action.Bounds=new Rectangle(30,190,700,36); action.DropDownStyle=ComboBoxStyle.DropDownList; action.Items.Add(mode); if(engine.Installed()!=null)action.Items.Add("アンインストール"); action.SelectedIndex=uninstall&&action.Items.Count>1?1:0; action.SelectedIndexChanged+=(_,__)=>Render(); Controls.Add(action);
  // The default root sits under the user's Pictures folder. If a config file exists, its stored
  // root replaces the default. Any failure while reading the config leaves the default in place.
  root.Bounds=new Rectangle(30,250,580,32); root.Text=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),"Desktoplnk"); try{if(File.Exists(engine.Config)) root.Text=new Ink.WorkspaceStore(engine.Config).Settings.Root;}catch{} Controls.Add(root);
  browse.Text="参照…"; browse.Bounds=new Rectangle(620,249,110,35); browse.Click+=(_,__)=>{using(FolderBrowserDialog d=new FolderBrowserDialog{SelectedPath=root.Text}) if(d.ShowDialog()==DialogResult.OK) root.Text=d.SelectedPath;}; Controls.Add(browse);
  desktop.Text="デスクトップショートカットを作成"; desktop.Checked=true; desktop.Bounds=new Rectangle(30,300,700,38); Controls.Add(desktop);
  // The three uninstall boxes are placed at y = 250, 298 and 346, which overlaps the root and
  // desktop controls. Render shows only one of the two groups at a time.
  settings.Text="アプリ設定・描画プリセットを削除する（初期値は保持）"; images.Text="記録を確認できる画像・編集プロジェクトを削除する（初期値は保持）"; auth.Text="認証情報を削除する（端末認証の解除にはなりません）"; int y=250; foreach(CheckBox item in new[]{settings,images,auth}){item.Bounds=new Rectangle(30,y,700,40);y+=48;Controls.Add(item);}
  // The review box covers the combo area from y = 190 and is shown only at step 1.
  review.Multiline=true; review.ReadOnly=true; review.ScrollBars=ScrollBars.Vertical; review.Bounds=new Rectangle(30,190,700,345); review.BackColor=Color.FromArgb(36,42,57); review.ForeColor=Color.White; Controls.Add(review);
  // Back returns to step 0 and keeps the checkbox states and the root text. Close is always
  // visible and ends the wizard at any step.
  back.Text="戻る"; back.Bounds=new Rectangle(370,570,110,42); back.Click+=(_,__)=>{step=0;Render();}; Controls.Add(back); next.Bounds=new Rectangle(490,570,120,42); next.BackColor=Color.FromArgb(133,119,255); next.ForeColor=Color.White; next.Click+=Next; Controls.Add(next); Button close=new Button{Text="閉じる",Bounds=new Rectangle(620,570,110,42)};close.Click+=(_,__)=>Close();Controls.Add(close); Render(); }
 /// <summary>
 /// Every branch that decides between install and uninstall reads the combo's current text, so the
 /// choice follows the live selection.
 /// </summary>
 bool Remove{get{return action.Text=="アンインストール";}}
 /// <summary>
 /// Render is the single place that sets texts and visibility from step and Remove. The root and
 /// browse controls appear only for a new install, because the body text states that repair and
 /// update keep the existing root. At step 1 the button reads either the delete label or the mode
 /// label.
 /// </summary>
 void Render(){heading.Text=step==2?"完了しました":"DesktopInk 一般向け "+Ink.BuildProfile.Version; body.Text=step==2?"処理が完了しました。取扱説明書をお読みください。":Remove?"削除するデータだけにチェックしてください。初期値はすべて保持です。\n次の画面で対象と保存場所を確認します。":("本体: "+engine.App+"\n"+(mode=="新規インストール"?"キャプチャーの親保存先を指定します。初回はフォルダー1だけ作成します。":"設定・認証情報・画像・プロジェクトを保持します。親保存先は変更しません。")); action.Visible=step==0; root.Visible=browse.Visible=step==0&&!Remove&&mode=="新規インストール"; desktop.Visible=step==0&&!Remove; settings.Visible=images.Visible=step==0&&Remove; auth.Visible=step==0&&Remove; review.Visible=step==1; back.Visible=step==1; next.Visible=step<2; next.Text=step==0?"次へ":(Remove?"削除を実行":mode);}
 /// <summary>
 /// At step 0, Engine.Busy runs first, and an exception from it stops the move to review. At step
 /// 1, an uninstall also needs a Yes on a final warning. The button is disabled during the
 /// operation and re-enabled in finally. On any exception a message is shown, step keeps its old
 /// value and Render is skipped.
 /// </summary>
 void Next(object sender,EventArgs e){try{if(step==0){engine.Busy();review.Text=Remove?engine.Review(settings.Checked,images.Checked,auth.Checked):action.Text+"\r\n本体: "+engine.App+"\r\n保存先: "+root.Text+"\r\n\r\n既存データは上書き・初期化しません。";step=1;}else{if(Remove&&MessageBox.Show(this,"表示した削除対象を確認しましたか？削除したデータは元に戻せません。","最終確認",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;next.Enabled=false;try{if(Remove)engine.Uninstall(settings.Checked,images.Checked,auth.Checked);else engine.Install(root.Text,desktop.Checked);step=2;}finally{next.Enabled=true;}}Render();}catch(Exception x){MessageBox.Show(this,x.Message,"セットアップ",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}}
/// <summary>
/// The checks run in order: self-test, then preview, then update. Preview draws the wizard into
/// setup-preview.png without a message loop. When the executable runs from the installed app
/// folder, it copies itself to a uniquely named temp exe, starts that copy with --uninstall and
/// exits, so maintenance runs outside the folder it changes. Any exception is written as FAIL to
/// installer-test-result.txt in the current directory and sets exit code 1; a dialog is shown only
/// outside the self-test.
/// </summary>
static class Program { [STAThread] static void Main(string[] args){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);try{if(args.Contains("--self-test")){SelfTest();return;} if(args.Contains("--preview")){using(Wizard w=new Wizard(new Engine(),false)){w.Show();Application.DoEvents();using(Bitmap bmp=new Bitmap(w.Width,w.Height)){w.DrawToBitmap(bmp,new Rectangle(0,0,w.Width,w.Height));bmp.Save("setup-preview.png");}w.Close();}return;} Engine e=new Engine(); if(args.Contains("--update")){RunUpdate(e,args);return;} if(Path.GetDirectoryName(Application.ExecutablePath).Equals(e.App,StringComparison.OrdinalIgnoreCase)){string temp=Path.Combine(Path.GetTempPath(),"DesktopInk-Maintenance-"+Guid.NewGuid().ToString("N")+".exe");File.Copy(Application.ExecutablePath,temp);System.Diagnostics.Process.Start(temp,"--uninstall");return;} Application.Run(new Wizard(e,args.Contains("--uninstall")));}catch(Exception x){try{File.WriteAllText("installer-test-result.txt","FAIL: "+x);}catch{}Environment.ExitCode=1;if(!args.Contains("--self-test"))MessageBox.Show(x.Message,"DesktopInk セットアップ");}}
/// <summary>
/// WaitOne(0) does not block, so a second run of the same edition reports busy and exits. The
/// update requires an installed app and "--wait-pid" followed by an integer; with "--update
/// --wait-pid 1234", i = 1 and args[2] parses to 1234. That process must be the installed
/// DesktopInk.exe and must exit within 30000 ms. An ArgumentException from GetProcessById, raised
/// when no such process runs, is swallowed so the install proceeds. The install always uses the
/// Pictures default root without a desktop shortcut. The result file gets SUCCESS with the version
/// and a UTC timestamp, or FAILED with the exception. --restart relaunches the app on both paths.
/// </summary>
static void RunUpdate(Engine engine,string[] args){string result=Path.Combine(engine.Data,"last-update.txt");Directory.CreateDirectory(engine.Data);using(Mutex gate=new Mutex(false,"Local\\DesktopInk.Setup."+Ink.BuildProfile.Edition)){if(!gate.WaitOne(0)){MessageBox.Show("別のセットアップが動作中です。閉じてから更新してください。");return;}try{if(engine.Installed()==null)throw new IOException("自動更新はインストール済みのアプリで利用してください。");int i=Array.IndexOf(args,"--wait-pid"),pid;if(i<0||i+1>=args.Length||!int.TryParse(args[i+1],out pid))throw new IOException("更新元を確認できません。");try{using(var process=System.Diagnostics.Process.GetProcessById(pid)){string module=process.MainModule.FileName;if(!string.Equals(module,Path.Combine(engine.App,"DesktopInk.exe"),StringComparison.OrdinalIgnoreCase))throw new IOException("更新元のアプリが一致しません。");if(!process.WaitForExit(30000))throw new IOException("DesktopInkが終了していません。保存して終了してから更新してください。");}}catch(ArgumentException){}engine.Install(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),"Desktoplnk"),false);File.WriteAllText(result,"SUCCESS "+Ink.BuildProfile.Version+" "+DateTime.UtcNow.ToString("o"));if(args.Contains("--restart"))System.Diagnostics.Process.Start(Path.Combine(engine.App,"DesktopInk.exe"));}catch(Exception x){File.WriteAllText(result,"FAILED "+x);MessageBox.Show("更新に失敗しました。設定と保存データは保持します。\n"+x.Message+"\n記録: "+result,"DesktopInkの更新",MessageBoxButtons.OK,MessageBoxIcon.Warning);if(args.Contains("--restart")&&File.Exists(Path.Combine(engine.App,"DesktopInk.exe")))System.Diagnostics.Process.Start(Path.Combine(engine.App,"DesktopInk.exe"));}finally{gate.ReleaseMutex();}}}
/// <summary>
/// Throwing on the first failed expectation aborts SelfTest, and Main records the message as FAIL.
/// </summary>
static void Check(bool value,string text){if(!value)throw new Exception(text);}
/// <summary>
/// Every Engine location is redirected under a GUID-named temp root, and the registry key is unique
/// per run. The previous ManagedFiles.TestCatalog is saved so finally can restore it.
/// </summary>
static void SelfTest(){string root=Path.Combine(Path.GetTempPath(),"DesktopInk-InstallerChecks-"+Guid.NewGuid().ToString("N"));Engine engine=new Engine();engine.Test=true;engine.App=Path.Combine(root,"app");engine.Data=Path.Combine(root,"settings");engine.Desktop=Path.Combine(root,"desktop");engine.Menu=Path.Combine(root,"menu");engine.Auth=Path.Combine(root,"auth","license.json");engine.RegistryName="Software\\DesktopInkSetupTest\\"+Guid.NewGuid().ToString("N");var previousCatalog=Ink.ManagedFiles.TestCatalog;
 try{Check(engine.Mode()=="新規インストール","New detected");
  // A read-only copy of the running executable serves as the installer source, to check that the
  // attribute is not carried onto the installed Uninstall.exe.
  string installerCopy=Path.Combine(root,"readonly-setup.exe");Directory.CreateDirectory(root);File.Copy(Application.ExecutablePath,installerCopy);File.SetAttributes(installerCopy,File.GetAttributes(installerCopy)|FileAttributes.ReadOnly);engine.TestInstallerSource=installerCopy;
  string chosen=Path.Combine(root,"pictures");engine.Install(chosen,true);Check((File.GetAttributes(Path.Combine(engine.App,"Uninstall.exe"))&FileAttributes.ReadOnly)==0,"Readonly source attribute not inherited by installed helper");
  // A second install over an Uninstall.exe marked read-only must still replace it and clear the
  // attribute.
  File.SetAttributes(Path.Combine(engine.App,"Uninstall.exe"),FileAttributes.ReadOnly);engine.Install(chosen,true);Check((File.GetAttributes(Path.Combine(engine.App,"Uninstall.exe"))&FileAttributes.ReadOnly)==0,"Existing readonly helper update repaired");
  // The first install must create exactly one folder under the chosen root. A second target is
  // then selected, and the config bytes are captured for exact comparisons later.
  Check(File.Exists(engine.Links[0])&&File.Exists(Path.Combine(engine.App,"DesktopInk_操作マニュアル.pdf")),"Payload and links");Check(Directory.GetDirectories(chosen).Length==1,"Only first folder");var store=new Ink.WorkspaceStore(engine.Config);string target=store.RequireTarget();var second=store.CreateFolder("Target2");store.Select(second);byte[] config=File.ReadAllBytes(engine.Config);
  // Marker files for authentication, presets and an unknown file in the app folder let later
  // checks prove these are preserved.
  Directory.CreateDirectory(Path.GetDirectoryName(engine.Auth));File.WriteAllText(engine.Auth,"authentication-preserved");File.WriteAllText(Path.Combine(engine.Data,"presets.xml"),"presets-preserved");File.WriteAllText(Path.Combine(engine.App,"user.txt"),"unknown-preserved");
  // A repair given a different root must restore the deleted icon, keep the config byte for byte
  // and never create that other root.
  Check(engine.Mode()=="修復・再インストール","Repair detected");File.Delete(Path.Combine(engine.App,"DesktopInk.ico"));engine.Install(Path.Combine(root,"ignored"),false);Check(File.Exists(Path.Combine(engine.App,"DesktopInk.ico"))&&File.ReadAllBytes(engine.Config).SequenceEqual(config),"Repair restores and retains exact config");Check(!Directory.Exists(Path.Combine(root,"ignored")),"Repair does not create other data root");
  // Recording an older version, 1.1.4, in edition.xml makes Mode report an update.
  string editionFile=Path.Combine(engine.App,"edition.xml");File.WriteAllText(editionFile,"<Installation><Edition>general</Edition><Version>1.1.4</Version></Installation>");Check(engine.Mode()=="アップデート","Upgrade detected");
  File.SetAttributes(Path.Combine(engine.App,"Uninstall.exe"),FileAttributes.ReadOnly);
  // FailAfterCopy makes Install throw IOException after copying. Rollback must restore the exact
  // edition.xml bytes and the read-only attribute on Uninstall.exe.
  engine.FailAfterCopy=true;byte[] oldEdition=File.ReadAllBytes(editionFile);bool rolledBack=false;try{engine.Install(chosen,true);}catch(IOException){rolledBack=true;}Check(rolledBack&&File.ReadAllBytes(editionFile).SequenceEqual(oldEdition)&&(File.GetAttributes(Path.Combine(engine.App,"Uninstall.exe"))&FileAttributes.ReadOnly)!=0,"Failed update restores bytes and readonly attributes");engine.FailAfterCopy=false;engine.Install(chosen,true);Check(File.ReadAllText(engine.Auth)=="authentication-preserved"&&File.ReadAllText(Path.Combine(engine.Data,"presets.xml"))=="presets-preserved"&&File.ReadAllBytes(engine.Config).SequenceEqual(config),"Update keeps auth/presets/target");
  // The student edition makes Installed throw, and version 9.0.0, which is newer than 1.3.7, makes
  // Mode throw as a downgrade. The original edition.xml is written back afterwards.
  string edition=File.ReadAllText(editionFile);File.WriteAllText(editionFile,edition.Replace("general","student"));bool blocked=false;try{engine.Installed();}catch(IOException){blocked=true;}Check(blocked,"Cross edition blocked");File.WriteAllText(editionFile,edition.Replace(Ink.BuildProfile.Version,"9.0.0"));blocked=false;try{engine.Mode();}catch(IOException){blocked=true;}Check(blocked,"Downgrade blocked");File.WriteAllText(editionFile,edition);
  // Holding Uninstall.exe open makes Install fail before DesktopInk.exe is touched, which is
  // checked by comparing its bytes.
  byte[] previousApp=File.ReadAllBytes(Path.Combine(engine.App,"DesktopInk.exe"));using(var held=new FileStream(Path.Combine(engine.App,"Uninstall.exe"),FileMode.Open,FileAccess.Read,FileShare.Read)){blocked=false;try{engine.Install(chosen,true);}catch(IOException){blocked=true;}Check(blocked&&File.ReadAllBytes(Path.Combine(engine.App,"DesktopInk.exe")).SequenceEqual(previousApp),"Locked helper rejected before replacing app");}
  // Two files are tracked and one is then changed, so DataFiles must list only the unchanged one.
  // The unrelated file is never tracked.
  string owned=Path.Combine(target,"owned.png"),changed=Path.Combine(target,"changed.dink"),unrelated=Path.Combine(target,"unrelated.png");File.WriteAllText(owned,"owned");File.WriteAllText(changed,"old");File.WriteAllText(unrelated,"unrelated");Ink.ManagedFiles.TestCatalog=engine.Catalog;Ink.ManagedFiles.Track(owned);Ink.ManagedFiles.Track(changed);File.WriteAllText(changed,"changed outside application");Check(engine.DataFiles().Count==1,"Only unchanged recorded files deletable");
  engine.Uninstall(false,false,false);Check(File.Exists(engine.Config)&&File.Exists(owned)&&File.Exists(engine.Auth)&&File.Exists(Path.Combine(engine.App,"user.txt")),"Default uninstall keeps data/auth/unknown");Check(!File.Exists(engine.Links[0])&&!File.Exists(Path.Combine(engine.App,"DesktopInk.exe")),"App and shortcuts removed");
  // With every box checked, settings, presets and tracked images are removed. Untracked and
  // externally changed files remain, and the auth file is gone too.
  engine.Install(chosen,true);engine.Uninstall(true,true,true);Check(!File.Exists(engine.Config)&&!File.Exists(owned)&&!File.Exists(Path.Combine(engine.Data,"presets.xml")),"Selected settings and images deleted");Check(File.Exists(unrelated)&&File.Exists(changed),"Unrelated and externally changed files preserved");Check(!File.Exists(engine.Auth),"Auth handling edition specific");
  // Each of the four settings and images combinations reinstalls, tracks a fresh image and writes
  // preferences.xml, to check that each box deletes only its own data.
  foreach(bool settingsChoice in new[]{false,true})foreach(bool imagesChoice in new[]{false,true}){engine.Install(chosen,true);string specific=Path.Combine(target,"case-"+settingsChoice+imagesChoice+".png");File.WriteAllText(specific,"owned");Ink.ManagedFiles.Track(specific);string settingsFile=Path.Combine(engine.Data,"preferences.xml");File.WriteAllText(settingsFile,"preferences");engine.Uninstall(settingsChoice,imagesChoice,false);Check(File.Exists(settingsFile)!=settingsChoice&&File.Exists(specific)!=imagesChoice,"Independent data retention choices");Check(File.Exists(unrelated)&&File.Exists(changed),"Unrelated preserved in every combination");}
  // This line is reached only if every Check passed. It writes PASS to the current directory.
  File.WriteAllText("installer-test-result.txt","PASS: readonly installed helper repair; readonly installer source; locked helper preflight; readonly rollback; new/update/repair/uninstall; exact settings/presets/auth preservation; rollback; edition and downgrade guards; shortcuts; default keep; selected delete; unrelated/modified files retained; separate auth handling.\r\n");
 }finally{Ink.ManagedFiles.TestCatalog=previousCatalog;Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(engine.RegistryName,false);string installerCopy=Path.Combine(root,"readonly-setup.exe");if(File.Exists(installerCopy))File.SetAttributes(installerCopy,FileAttributes.Normal);if(Directory.Exists(root))Directory.Delete(root,true);}} } }
