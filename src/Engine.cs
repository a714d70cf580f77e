/*
 * Drives a per-user install of a desktop application from start to launch. Install checks the
 * environment and resolves release metadata from a catalog. It then downloads and verifies a
 * package and extracts it into a staging directory through a child process that reports progress
 * over a named pipe. Finally it swaps the stage into Target and rolls back if the commit fails.
 * Production runs use the downloaded installer for closing, staging and registration, while
 * development runs slice an embedded archive and use a runner from the support folder. Progress
 * goes through State, which keeps phase and progress under a lock, appends an events log, feeds
 * telemetry and calls the host callback; cancellation is honoured until the commit point.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;
internal sealed class InstallerEngine
{
    /// <summary>
    /// Root holds the Downloads cache, App and Profile folders; Target starts as Root\App and in
    /// production is replaced by ChooseWindowsTarget before any install work.
    /// </summary>
    internal readonly Payload Payload; internal readonly string Root, Cache, Profile; internal string Target; internal InstallerIdentity Identity;
    /// <summary>
    /// telemetryReady is volatile because it is read from other threads, such as the Task.Run in
    /// Cancel. It stays false between telemetry.Begin in Install and InitializeReporting, so
    /// nothing is recorded in that window.
    /// </summary>
    private readonly InstallerTelemetry telemetry; private volatile bool telemetryReady;
    /// <summary>
    /// sync guards phase, the progress summary, committing, retryNow and the cancellation source,
    /// and journal serialises appends to the log files. jobDrained starts true, is set false before
    /// each child process starts and takes the child's Drained value afterwards. While it is false,
    /// directories are kept and Install refuses to run.
    /// </summary>
    private readonly object sync=new object(), journal=new object(); private CancellationTokenSource cancel=new CancellationTokenSource(); private bool committing, retryNow, jobDrained=true; private string phase="loading"; private int lastProgress; private string lastStage="version"; private readonly string support; private readonly System.Action<Dictionary<string,object>> callback; private bool closed;
    /// <summary>
    /// Telemetry is enabled only for non-development payloads or the test environment, and only
    /// when the environment is null, test or production; a development payload with a null
    /// environment gets false.
    /// </summary>
    internal InstallerEngine(Payload payload,string root,string supportPath,System.Action<Dictionary<string,object>> report){Payload=payload;Root=root;support=supportPath;callback=report;Cache=Path.Combine(root,"Downloads");Target=Path.Combine(root,"App");Profile=Path.Combine(root,"Profile");telemetry=new InstallerTelemetry(Cache, (!payload.development || payload.environment=="test") && (payload.environment==null || payload.environment=="test" || payload.environment=="production"),null, payload.BackendOrigin,payload.installer_version??"0.1.2-installer.6");}
    internal bool CreateDevelopmentShortcuts;
    private void EnsureDevelopmentShortcuts()
    {
        // Shortcuts are created only when the payload is a development build and the host also
        // asked for them.
        if(Payload.development&&CreateDevelopmentShortcuts)DevelopmentShortcuts.Ensure(Target,Profile,null);
    }
    /// <summary>
    /// Phase is read under sync because State writes it from worker threads.
    /// </summary>
    internal string Phase{get{lock(sync)return phase;}} internal string FullPackageUrl{get{return WithDownloadID(Payload.BackendOrigin+"/gateway/v1/download/windows-x64/full");}}
    private string WithDownloadID(string value)
    {
        // Adds one identity parameter, and only to URLs on the backend host that have no query
        // yet, so other hosts and URLs that already have a query pass through unchanged.
        // download_code wins and uses its own key; otherwise download_id, or failing that
        // install_id, is sent as download_id. An identity with only install_id turns …/full into
        // …/full?download_id= followed by that id.
        Uri a=new Uri(value);if(Identity!=null&&(Identity.download_code!=null||Identity.download_id!=null||Identity.install_id!=null)&&a.Host==new Uri(Payload.BackendOrigin).Host&&string.IsNullOrEmpty(a.Query))return value+(Identity.download_code!=null?"?download_code=":"?download_id=")+(Identity.download_code??Identity.download_id??Identity.install_id);return value;
    }
    /// <summary>
    /// FileShare.Read lets other readers in but keeps writers out while the file is hashed.
    /// </summary>
    internal static string Hash(string path,CancellationToken token){Owned.PathCheck(path);using(FileStream input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))return Hash(input,token);}
    /// <summary>
    /// Feeds 64 KiB blocks into SHA-256, checking cancellation after each read, and returns 64
    /// lowercase hex characters, the same form the catalog and payload hashes are compared in.
    /// </summary>
    internal static string Hash(Stream stream,CancellationToken token){using(SHA256 sha=SHA256.Create()){byte[] b=new byte[65536];int n;while((n=stream.Read(b,0,b.Length))>0){token.ThrowIfCancellationRequested();sha.TransformBlock(b,0,n,null,0);}sha.TransformFinalBlock(new byte[0],0,0);return BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant();}}
    private static int CompareVersion(string a,string b)
    {
        // Accepts only MAJOR.MINOR.PATCH with an optional dot-separated prerelease; anything else,
        // including null, throws CATALOG_VERSION, so the method also works as a format check.
        string valid="^(\\d+)\\.(\\d+)\\.(\\d+)(?:-([0-9A-Za-z.-]+))?$";Match x=Regex.Match(a??"",valid),y=Regex.Match(b??"",valid);if(!x.Success||!y.Success)throw new Failure("CATALOG_VERSION");
        // Core parts compare numerically, so 1.10.0 is greater than 1.9.0.
        for(int part=1;part<=3;part++){int r=int.Parse(x.Groups[part].Value,CultureInfo.InvariantCulture).CompareTo(int.Parse(y.Groups[part].Value,CultureInfo.InvariantCulture));if(r!=0)return r;}
        // A version without a prerelease ranks above the same core with one: 1.2.3 against
        // 1.2.3-rc.1 returns 1.
        if(x.Groups[4].Value==y.Groups[4].Value)return 0;if(!x.Groups[4].Success)return 1;if(!y.Groups[4].Success)return -1;
        // Prerelease identifiers are compared pairwise: two numbers compare numerically, a number
        // sorts below any text, and two texts compare ordinally. If all shared identifiers match,
        // the longer list wins. alpha.1 against alpha.beta returns -1 at the second identifier.
        string[] left=x.Groups[4].Value.Split('.'),right=y.Groups[4].Value.Split('.');for(int i=0;i<Math.Min(left.Length,right.Length);i++){int a1,b1;int q=int.TryParse(left[i],out a1)&&int.TryParse(right[i],out b1)?a1.CompareTo(b1):int.TryParse(left[i],out a1)?-1:int.TryParse(right[i],out b1)?1:string.CompareOrdinal(left[i],right[i]);if(q!=0)return q;}return left.Length.CompareTo(right.Length);
    }
    private static string SecureUrl(string value)
    {
        // Requires an absolute https URL with no user info and no fragment, and returns the input
        // unchanged so it can be used inside Select.
        Uri u;if(!Uri.TryCreate(value,UriKind.Absolute,out u)||u.Scheme!="https"||!string.IsNullOrEmpty(u.UserInfo)||!string.IsNullOrEmpty(u.Fragment))throw new Failure("CATALOG_URL");return value;
    }
    internal static object[] CatalogArray(object value)
    {
        // The serializer yields JSON arrays as lists; any other shape, including null, is a schema
        // failure.
        IList list=value as IList;if(list==null)throw new Failure("CATALOG_SCHEMA");return list.Cast<object>().ToArray();
    }
    private async Task ResolvePayload(CancellationToken token)
    {
        // Development payloads without a catalog URL keep their built-in metadata entirely.
        if(Payload.development && string.IsNullOrEmpty(Payload.catalog_url))return;
        // The catalog URL is validated before any request, and a failure here is thrown directly
        // rather than retried.
        string catalog=Payload.catalog_url??Payload.BackendOrigin+"/gateway/v1/downloads";SecureUrl(catalog);
        // Up to four attempts with a five-second pause between them; after the last one, control
        // falls through to the built-in URL.
        for(int attempt=0;attempt<=3;attempt++)
        {
            try
            {
                // Each attempt has a ten-second deadline covering headers and body, and disposing
                // the response when it fires unblocks a stalled body read. The body is capped at
                // 65536 bytes, must have schema_version 1 and must hold exactly one windows-x64
                // item. Single throws otherwise, and the general catch retries that.
                using(HttpClientHandler handler=new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false}) using(HttpClient client=new HttpClient(handler)) {client.Timeout=TimeSpan.FromSeconds(10);using(CancellationTokenSource deadline=CancellationTokenSource.CreateLinkedTokenSource(token)){deadline.CancelAfter(TimeSpan.FromSeconds(10));using(var response=await Request(client,new Uri(WithDownloadID(catalog)),0,deadline.Token)) using(deadline.Token.Register(response.Dispose)) {if(!response.IsSuccessStatusCode)throw new Failure("CATALOG_HTTP");using(var body=await response.Content.ReadAsStreamAsync()) using(MemoryStream memory=new MemoryStream()) {byte[] buffer=new byte[8192];int n;while((n=await body.ReadAsync(buffer,0,buffer.Length,deadline.Token))>0){if(memory.Length+n>65536)throw new Failure("CATALOG_SIZE");memory.Write(buffer,0,n);}var root=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(memory.ToArray()));if(Convert.ToInt32(root["schema_version"])!=1)throw new Failure("CATALOG_SCHEMA");var item=CatalogArray(root["items"]).Cast<Dictionary<string,object>>().Single(r=>Convert.ToString(r["target"])=="windows-x64");
        // An unavailable release is final; the catch rethrows it without retry.
        if(Convert.ToString(item["status"])!="available")throw new Failure("RELEASE_UNAVAILABLE");
        // The catalog must name the same progress helper hash this installer carries and progress
        // protocol 1. A missing or different value is reported as INSTALLER_TOO_OLD, which is
        // never retried.
        if(!item.ContainsKey("progress_helper_sha256") || Convert.ToString(item["progress_helper_sha256"])!=Payload.helper_sha256 || !item.ContainsKey("progress_protocol") || Convert.ToInt32(item["progress_protocol"])!=1)throw new Failure("INSTALLER_TOO_OLD");
        // An installer without a version is compared as 0.1.2, so a catalog minimum of 0.2.0 makes
        // it too old.
        string minimum=Convert.ToString(item["min_installer_version"]);if(CompareVersion(Payload.installer_version??"0.1.2",minimum)<0)throw new Failure("INSTALLER_TOO_OLD");
        // Comparing the version with itself only validates its format. A relative download_url is
        // resolved against the catalog URL.
        string version=Convert.ToString(item["version"]);CompareVersion(version,version);var package=(Dictionary<string,object>)item["full_package"];long size=Convert.ToInt64(package["size_bytes"]);string hash=Convert.ToString(package["sha256"]);string url=new Uri(new Uri(catalog),Convert.ToString(package["download_url"])).AbsoluteUri;
        // The size must be in 1..8589934592 bytes and the hash must be 64 lowercase hex
        // characters. At most two fallback URLs are allowed, each https. Development builds may
        // use only a catalog that matches their built-in version, hash and size.
        if(size<=0 || size>8589934592 || !Regex.IsMatch(hash??"","^[a-f0-9]{64}$"))throw new Failure("CATALOG_PAYLOAD");SecureUrl(url);var fallbacks=item.ContainsKey("fallback_urls")?CatalogArray(item["fallback_urls"]):new object[0];if(fallbacks.Length>2)throw new Failure("CATALOG_URL");string[] fallbackUrls=fallbacks.Select(v=>SecureUrl(Convert.ToString(v))).ToArray();if(Payload.development && (version!=Payload.version || hash!=Payload.sha256 || size!=Payload.size))throw new Failure("DEVELOPMENT_CATALOG_MISMATCH");
        // Payload is overwritten only after every check passes, so a failed attempt leaves the
        // built-in values intact. Production sets file_count to -1 before it reaches
        // ProgressFrames, and the host receives the resolved version and total size.
        Payload.url=WithDownloadID(url);Payload.sha256=hash;Payload.size=size;Payload.version=version;Payload.fallback_urls=fallbackUrls;if(!Payload.development)Payload.file_count=-1;callback(new Dictionary<string,object>{{"phase","metadata"},{"version",version},{"total",size},{"installLocation","user"}});return;}}}}
            }
            catch(Failure ex) {Diagnostic(ex.Code,ex);if(ex.Code=="INSTALLER_TOO_OLD" || ex.Code=="RELEASE_UNAVAILABLE")throw;if(attempt==3)break;}
            catch(Exception ex) {token.ThrowIfCancellationRequested();Diagnostic("CATALOG_RETRY",ex);if(attempt==3)break;}
            // Cancellation during the pause ends resolution with the token's exception.
            await Task.Delay(5000,token);
        }
        // The fallback re-validates the built-in URL and adds identity parameters; hash, size and
        // version stay as built in.
        SecureUrl(Payload.url);Diagnostic("CATALOG_BUILTIN_FALLBACK",null);Payload.url=WithDownloadID(Payload.url);
    }
    private void ExpireDownloads()
    {
        // Sweep runs before Touch, so the sweep judges the cache by its state before this run.
        InstallerCacheExpiry.Sweep(Cache,DateTime.UtcNow);
        InstallerCacheExpiry.Touch(Cache);
    }
    private void ClearSuccessfulDownloads()
    {
        // Clearing is best effort: a failure is only logged and never fails an install that has
        // already committed.
        try{InstallerCacheExpiry.Clear(Cache);}catch(Exception ex){Diagnostic("CACHE_CLEANUP_FAILED",ex);}
    }
    private void ChooseWindowsTarget()
    {
        // The registry key must be Software\ followed by 36 hex digits and dashes, which limits
        // which HKCU subkey is read.
        if(!Regex.IsMatch(Payload.install_registry_key??"","^Software\\\\[0-9a-fA-F-]{36}$"))throw new Failure("REGISTRATION_CONFIG");
        // The default target is a fixed folder under the user's programs directory. A registry
        // InstallLocation overrides it only if that folder already holds the main executable
        // signed by an accepted publisher.
        Target=Path.Combine(Native.UserPrograms(),"Quavolor");using(RegistryKey key=Registry.CurrentUser.OpenSubKey(Payload.install_registry_key)) {
            var value=key==null?null:key.GetValue("InstallLocation") as string;
            if(!string.IsNullOrEmpty(value)) {
                Owned.PathCheck(value);
                if(!File.Exists(Path.Combine(value,"Quavolor.exe")))throw new Failure("TARGET_IDENTITY");
                VerifyPublisher(Path.Combine(value,"Quavolor.exe"));
                Target=Path.GetFullPath(value);
            }
        }
        // Target is concatenated into child command lines after /D=, so quotes and line breaks are
        // refused.
        Owned.PathCheck(Target);if(Target.IndexOfAny(new[]{'"','\r','\n'})>=0)throw new Failure("TARGET_PATH");
        // A non-empty folder without the main executable is not taken over, so unrelated files are
        // never moved into a backup or replaced.
        if(Directory.Exists(Target) && Directory.EnumerateFileSystemEntries(Target).Any() && !File.Exists(Path.Combine(Target,"Quavolor.exe")))throw new Failure("TARGET_IDENTITY");
    }
    private void VerifyPublisher(string file) {
        // Signature verification is skipped only for development payloads in the test environment.
        if(!Payload.development || Payload.environment!="test")Native.VerifySignature(file);
        if(!Payload.development) {
            // Production accepts the file if its signing certificate matches the running
            // installer's. Otherwise the SHA-256 of the candidate certificate's raw data must
            // appear in publisher_certificates.
            var production=X509Certificate.CreateFromSignedFile(Process.GetCurrentProcess().MainModule.FileName);
            var candidate=X509Certificate.CreateFromSignedFile(file);
            if(production.GetCertHashString()!=candidate.GetCertHashString()) {
                string thumbprint;using(SHA256 sha=SHA256.Create())thumbprint=BitConverter.ToString(sha.ComputeHash(candidate.GetRawCertData())).Replace("-","").ToLowerInvariant();
                if(Payload.publisher_certificates==null || !Payload.publisher_certificates.Contains(thumbprint))throw new Failure("SIGNATURE_PUBLISHER");
            }
        }
    }
    private async Task CloseRunningTarget(CancellationToken token)
    {
        // Only processes whose main module is this Target's executable are kept; the others, and
        // any whose module cannot be read, are disposed at once.
        List<Process> processes=new List<Process>();
        try{
            foreach(var candidate in Process.GetProcessesByName("Quavolor"))try{
                if(string.Equals(candidate.MainModule.FileName,Path.Combine(Target,"Quavolor.exe"),StringComparison.OrdinalIgnoreCase)){processes.Add(candidate);continue;}
                candidate.Dispose();
            }catch{candidate.Dispose();}
            // With no matching process the method returns at once; otherwise the user sees a
            // three-second countdown before the windows are asked to close.
            if(processes.Count==0)return;State("closing-app",new object[]{"secondsLeft",3});await Task.Delay(3000,token);
            foreach(Process p in processes){token.ThrowIfCancellationRequested();if(!p.HasExited)p.CloseMainWindow();}
            // Waits up to five seconds (50 ticks of 100 ms) for a graceful exit, then kills
            // survivors and waits another five seconds before reporting TARGET_RUNNING.
            for(int tick=0;tick<50 && processes.Any(p=>!p.HasExited);tick++)await Task.Delay(100,token);
            foreach(Process p in processes)if(!p.HasExited)p.Kill();
            for(int tick=0;tick<50 && processes.Any(p=>!p.HasExited);tick++)await Task.Delay(100,token);
            if(processes.Any(p=>!p.HasExited))throw new Failure("TARGET_RUNNING");
        }finally{foreach(Process p in processes)p.Dispose();}
    }
    private async Task CloseWithInstaller(string executable,CancellationToken token)
    {
        // The countdown is shown only when a copy from Target is running, but the close child runs
        // either way.
        if(RunningTarget()) {
            State("closing-app",new object[]{"secondsLeft",3});await Task.Delay(3000,token);
        }
        // Each close run gets a fresh directory under the cache to use as the child's TEMP and
        // TMP.
        string temp=Path.Combine(Cache,"close-"+Guid.NewGuid().ToString("N"));Owned.DirectoryCheck(temp);
        ControlledChild closing=new ControlledChild(executable,new Dictionary<string,string>{{"TEMP",temp},{"TMP",temp}},Cache,"/S --quavolor-online-close /D="+Target);jobDrained=false;
        try{
            // Cancellation stops the child, and Wait is given two minutes; any non-zero exit code
            // is reported as TARGET_RUNNING.
            using(token.Register(closing.Stop)) if(await closing.Wait(token,TimeSpan.FromMinutes(2))!=0)throw new Failure("TARGET_RUNNING");
        }finally{closing.Dispose();jobDrained=closing.Drained;}
        // Drained is read after Dispose, so an unconfirmed drain fails the step even after a
        // successful exit.
        if(!jobDrained)throw new Failure("JOB_DRAIN_UNCONFIRMED");
    }
    private async Task InstallProduction(string executable,CancellationToken token)
    {
        // Stage and backup are siblings of Target with a per-session suffix, so both moves are
        // renames within the same parent directory.
        string session=Guid.NewGuid().ToString(),stage=Target+".quavolor-online-"+session,backup=Target+".quavolor-backup-"+session;
        Owned.PathCheck(stage);Owned.PathCheck(backup);Owned.PathCheck(Path.GetDirectoryName(Target));Directory.CreateDirectory(Path.GetDirectoryName(Target));
        bool movedOld=false,movedNew=false,success=false;RegistrationSnapshot registration=null;
        try
        {
            State("installing");
            // The downloaded installer extracts into the stage; the same session ID is later given
            // to the registration child.
            await OperationAsync("extract",()=>Extract(null,stage,token,executable,session));
            Operation("installing","stage_verify",()=>{VerifyTarget(stage,token);Owned.CountFiles(stage,token);});
            // The staged uninstaller must exist and pass the publisher check, and the stage must
            // contain a marker named for this version, else INSTALL_PROTOCOL.
            string uninstaller=Path.Combine(stage,"Uninstall Quavolor.exe");if(!File.Exists(uninstaller))throw new Failure("INSTALLED_UNINSTALLER");VerifyPublisher(uninstaller);
            string marker=Path.Combine(stage,"quavolor-online-"+Payload.version+".ok");Owned.PathCheck(marker);if(!File.Exists(marker))throw new Failure("INSTALL_PROTOCOL");
            // Registration state is captured before anything changes so that Restore can put it
            // back on rollback.
            registration=RegistrationSnapshot.Capture(stage,Payload);
            await CloseWithInstaller(executable,token);
            // Setting committing under the lock Cancel uses makes the decision atomic: a cancel
            // that gets the lock first aborts here, and one that comes later is refused.
            lock(sync) {token.ThrowIfCancellationRequested();committing=true;}
            State("committing");
            // The old install moves to backup, the stage becomes Target and the moved tree is
            // verified again; from here movedOld and movedNew drive rollback.
            if(Directory.Exists(Target)){Directory.Move(Target,backup);movedOld=true;}Directory.Move(stage,Target);movedNew=true;VerifyTarget(Target,CancellationToken.None);
            // Registration runs with CancellationToken.None because the commit has started and
            // cancel is refused.
            ControlledChild registering=new ControlledChild(executable,new Dictionary<string,string>{{"QUAVOLOR_INSTALL_SESSION",session}},Cache,"/S --quavolor-online-register /D="+Target);jobDrained=false;
            try{uint code=await registering.Wait(CancellationToken.None,TimeSpan.FromMinutes(2));if(code!=0)throw new Failure("REGISTRATION_EXIT_"+code);}finally{registering.Dispose();jobDrained=registering.Drained;}
            if(!jobDrained)throw new Failure("JOB_DRAIN_UNCONFIRMED");
            registration.VerifyResult(Target,Payload);VerifyTarget(Target,CancellationToken.None);
            // The marker and the registration key list are removed only after registration and the
            // final verification succeed.
            File.Delete(Path.Combine(Target,"quavolor-online-"+Payload.version+".ok"));File.Delete(Path.Combine(Target,"quavolor-registration-keys.txt"));
            success=true;
            State("done",new object[]{"version",Payload.version});
        }
        catch
        {
            // If a child may still be running, nothing is moved back, and the drain failure
            // replaces the original error.
            if(!jobDrained)throw new Failure("JOB_DRAIN_UNCONFIRMED");
            Exception rollback=null;
            // Registration is restored before the directories so that file rollback still happens
            // when restore fails; the restore error is then thrown instead of the original.
            if(registration!=null&&movedNew) try{registration.Restore();}catch(Exception restore){rollback=restore;}
            // The new tree goes back to the stage path, where the finally block deletes it, and
            // the backup returns to Target.
            if(movedNew&&Directory.Exists(Target)){Owned.PathCheck(Target);Directory.Move(Target,stage);}
            if(movedOld&&Directory.Exists(backup)){Owned.PathCheck(backup);Directory.Move(backup,Target);}
            if(rollback!=null)throw rollback;
            throw;
        }
        finally
        {
            // The stage is deleted on every path; the cache and the backup are removed only after
            // success, so a failed commit keeps the old install.
            CleanupStage(stage);
            if(success) {
                ClearSuccessfulDownloads();
                if(movedOld) CleanupStage(backup);
            }
        }
    }
    private void Diagnostic(string code,Exception error=null)
    {
        // Codes starting with STAGE_ are tagged as cleanup in telemetry, and all others as
        // transition.
        RecordTelemetry("diagnostic",new Dictionary<string,object>{{"code",code}},code.StartsWith("STAGE_")?"cleanup":"transition");
        // Each entry is one JSON line holding the time, the code, the exception type and HResult,
        // with no message text. Any write failure is swallowed so logging cannot break the caller.
        try{lock(journal){string file=Path.Combine(Cache,"diagnostics.jsonl");Owned.PathCheck(file);File.AppendAllText(file,new JavaScriptSerializer().Serialize(new{at=DateTime.UtcNow.ToString("o"),code,type=error==null?null:error.GetType().Name,hresult=error==null?0:error.HResult,detail=(string)null})+"\n",new UTF8Encoding(false));}}
        catch{}
    }
    private void CleanupStage(string stage)
    {
        // While a child's job is unconfirmed, its files may still be in use, so the directory is
        // kept and only logged.
        if(!jobDrained){Diagnostic("STAGE_RETAINED_JOB_UNCONFIRMED");return;}
        // Windows can expose recognized safe directories with an extended
        // prefix. Resolve that exact shape to its long path before deleting,
        // but never use an unprefixed path for this recursive destructive call.
        for(int attempt=0;attempt<12 && Directory.Exists(stage);attempt++)try
        {
            // The path check runs on every attempt, and a Failure from it stops retrying and keeps
            // the directory. Twelve attempts with 250 ms pauses, about three seconds, absorb files
            // that are held open briefly.
            Owned.PathCheck(stage);
            Directory.Delete(@"\\?\"+Path.GetFullPath(stage),true);
        }
        catch(IOException ex){Diagnostic("STAGE_DELETE_RETRY",ex);Thread.Sleep(250);}
        catch(UnauthorizedAccessException ex){Diagnostic("STAGE_DELETE_RETRY",ex);Thread.Sleep(250);}
        catch(Failure ex){Diagnostic("STAGE_RETAINED_PATH",ex);return;}
        // A directory still present after the loop is logged, not thrown, so cleanup never masks
        // the install outcome.
        if(Directory.Exists(stage))Diagnostic("STAGE_RETAINED_DELETE_FAILED");
    }
    internal void State(string next,params object[] fields)
    {
        // fields holds alternating keys and values, so State("retrying","secondsLeft",5) adds
        // secondsLeft=5. Later pairs overwrite earlier keys, including phase and at.
        var data=new Dictionary<string,object>{{"phase",next},{"at",DateTime.UtcNow.ToString("o")}};for(int i=0;i<fields.Length;i+=2)data[(string)fields[i]]=fields[i+1];
        lock(sync) {
            // Maps each phase to a coarse stage used by close and failure telemetry; unmapped
            // phases such as error keep the previous stage and progress.
            phase=next;string stage=next=="loading"?"version":next=="downloading"||next=="retrying"?"download":next=="verifying"?"verify":(new[]{"installing","closing-app","committing","done","already-installed" }).Contains(next)?"install":next=="launched" || next=="launch-error"?"open":null;
            // Progress resets to zero whenever the stage changes.
            if(stage!=null) {if(stage!=lastStage)lastProgress=0;lastStage=stage;
                // Download progress is bytes times 100 over size, clamped to 0..100: 250 of 1000
                // bytes gives 25.
                if(next=="downloading" && data.ContainsKey("bytes") && Payload.size>0)lastProgress=(int)Math.Max(0,Math.Min(100,Convert.ToInt64(data["bytes"])*100/Payload.size));
                // Install progress is capped at 99 so that only done, already-installed or the
                // open stage report 100; 3 of 4 files gives 75.
                if(next=="installing" && data.ContainsKey("copied") && data.ContainsKey("fileTotal") && Convert.ToInt64(data["fileTotal"])>0)lastProgress=(int)Math.Max(0,Math.Min(99,Convert.ToInt64(data["copied"])*100/Convert.ToInt64(data["fileTotal"])));
                if(next=="committing")lastProgress=99;
                if(next=="done" || next=="already-installed" || stage=="open")lastProgress=100;
            }
        }
        string line=new JavaScriptSerializer().Serialize(data);
        // The events log is written only after reporting is ready and the cache carries the owner
        // marker. Above 524288 bytes it is rotated to .1, replacing any older rotation, so at most
        // two files exist. IO, access and path failures are ignored.
        try{lock(journal) { if(telemetryReady && Directory.Exists(Cache) && File.Exists(Path.Combine(Cache,".quavolor-installer-owner"))) {string file=Path.Combine(Cache,"events.jsonl");Owned.PathCheck(file);if(File.Exists(file) && new FileInfo(file).Length>524288) {string previous=file+".1";Owned.PathCheck(previous);if(File.Exists(previous))File.Delete(previous);File.Move(file,previous);}File.AppendAllText(file,line+"\n",new UTF8Encoding(false));}}}
        catch(IOException){}catch(UnauthorizedAccessException){}catch(Failure){}
        // A CANCELLED error is recorded in telemetry as a cancelled phase, while the callback
        // still receives the error phase.
        RecordTelemetry(next=="error" && data.ContainsKey("code") && Convert.ToString(data["code"])=="CANCELLED"?"cancelled":next,data);
        // The host callback runs last and outside both locks.
        callback(data);
    }
    private void RecordTelemetry(string phase,IDictionary<string,object> fields,string action=null){if(telemetryReady)telemetry.Record(phase,fields,action);}
    /// <summary>
    /// Business events are dropped until InitializeReporting marks telemetry ready.
    /// </summary>
    internal void Business(string json){if(telemetryReady)telemetry.Business(json,Identity,Payload.installer_version??"0.1.2-installer.6");}
    internal void Action(string action){RecordTelemetry("action",new Dictionary<string,object>(),action);}
    internal void Closed()
    {
        // Reports the close at most once and never after a successful launch, using the stage and
        // progress snapshot taken under the lock.
        string stage;int progress;lock(sync){if(closed||phase=="launched")return;closed=true;stage=lastStage;progress=lastProgress;}
        Business(new JavaScriptSerializer().Serialize(new{name="installer_closed",properties=new{installer_stage=stage,progress}}));
    }
    internal void StartupFailure(string code,bool includeLaunched=true)
    {
        // A startup failure can emit a launched event first; without an identity the open count
        // defaults to 1. The failure event carries the current stage and progress with reason
        // other and zero retries.
        if(includeLaunched)Business(new JavaScriptSerializer().Serialize(new{name="installer_launched",properties=new{open_count=Identity==null?1:Identity.open_count}}));
        Business(new JavaScriptSerializer().Serialize(new{name="installer_failed",properties=new{installer_stage=lastStage,reason="other",error_code=code,retry_count=0,progress=lastProgress}}));
    }
    internal void FullPackageClicked(){Business(new JavaScriptSerializer().Serialize(new{name="installer_full_package_clicked",properties=new{installer_stage=lastStage}}));}
    internal Task DrainTelemetry(){return telemetry.Drain(3000);}
    internal void InitializeReporting()
    {
        // Root and the cache are checked before the identity is loaded from the cache, and the
        // identity is loaded only once per engine.
        Owned.DirectoryCheck(Root);Owned.DirectoryCheck(Cache);
        if(Identity==null)Identity=InstallerIdentity.Load(Cache,Process.GetCurrentProcess().MainModule.FileName);
        telemetryReady=true;telemetry.Start();
    }

    /// <summary>
    /// Reset replaces the cancellation source and clears the commit and retry flags so a new
    /// Install can follow a cancelled one. Cancel is accepted only before committing is set, and
    /// its cancel or cancel-denied action is recorded on a thread-pool task.
    /// </summary>
    internal void Reset(){lock(sync){cancel.Dispose();cancel=new CancellationTokenSource();committing=false;retryNow=false;}} internal bool Cancel()
    {bool accepted;lock(sync){accepted=!committing;if(accepted)cancel.Cancel();}Task.Run(()=>Action(accepted?"cancel":"cancel-denied"));return accepted;}
    /// <summary>
    /// RetryNow only sets a flag; the wait loop in Download polls it every 100 ms and skips the
    /// rest of its countdown.
    /// </summary>
    internal void RetryNow(){Action("retry-now");lock(sync)retryNow=true;}

    private async Task<HttpResponseMessage> Request(HttpClient client,Uri url,long start,CancellationToken token) {
        // Follows redirects itself, up to six requests in total, re-checking every hop for https
        // and no user info and resending the Range header. A relative Location is resolved against
        // the current URL. The returned response belongs to the caller.
        for(int i=0;i<6;i++) {
            if(url.Scheme!="https" || !string.IsNullOrEmpty(url.UserInfo))throw new Failure("HTTPS_REQUIRED");
            var request=new HttpRequestMessage(HttpMethod.Get,url);if(start>0)request.Headers.Range=new System.Net.Http.Headers.RangeHeaderValue(start,null);
            var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token);int status=(int)response.StatusCode;
            if(status>=300 && status<=399){var location=response.Headers.Location;response.Dispose();request.Dispose();if(location==null)throw new Failure("DOWNLOAD_REDIRECT");url=location.IsAbsoluteUri?location:new Uri(url,location);continue;}
            request.Dispose();return response;
        }
        throw new Failure("DOWNLOAD_REDIRECT_LIMIT");
    }
    private async Task<string> Download(CancellationToken token) {
        // A malformed hash or a non-positive size fails before any file name is built from the
        // hash.
        if(!Regex.IsMatch(Payload.sha256??"","^[a-f0-9]{64}$") || Payload.size<=0)throw new Failure("PAYLOAD_CONFIG");
        // The partial file is named by the expected hash, so a later run for the same package
        // resumes it.
        string file=Path.Combine(Cache,Payload.sha256+".partial");Owned.PathCheck(file);
        // A partial file already larger than the package cannot be valid; it is moved aside under
        // a random name and the download fails.
        if(File.Exists(file) && new FileInfo(file).Length>Payload.size){File.Move(file,Path.Combine(Cache,"rejected-"+Guid.NewGuid().ToString("N")));Diagnostic("CACHE_OVERSIZE");throw new Failure("CACHE_OVERSIZE");}
        int checksumRetries=0;
        // Three attempts, and the first hash mismatch is retried once without using up an attempt.
        for(int attempt=0;attempt<3;attempt++) {
            token.ThrowIfCancellationRequested();
            try {
                // Resumes from the current partial length; a file that is already complete skips
                // the network and goes straight to verification.
                long offset=File.Exists(file)?new FileInfo(file).Length:0;
                State("downloading",new object[]{"bytes",offset,"total",Payload.size});
                if(offset==Payload.size)Diagnostic("CACHE_HIT");
                if(offset<Payload.size) {
                    using(HttpClientHandler handler=new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false}) using(HttpClient client=new HttpClient(handler)) {
                    client.Timeout=TimeSpan.FromMinutes(30);client.DefaultRequestHeaders.UserAgent.ParseAdd("QuavolorInstaller/0.1.2-installer.4");
                    // Attempt 0 uses the main URL, and later attempts rotate through the fallbacks
                    // by (attempt-1) modulo their count. With one fallback, attempts 1 and 2 both
                    // use it; with none, every attempt uses the main URL.
                    using(var response=await Request(client,new Uri(attempt>0 && Payload.fallback_urls!=null && Payload.fallback_urls.Length>0?Payload.fallback_urls[(attempt-1)%Payload.fallback_urls.Length]:Payload.url),offset,token)) {
                        // A 200 response restarts from zero, and FileMode.Create truncates the
                        // file. A 206 must cover exactly offset through size-1 of size.
                        if(response.StatusCode==HttpStatusCode.OK) {if(offset>0)Diagnostic("RANGE_RESTART");offset=0;}
                        else if(response.StatusCode==HttpStatusCode.PartialContent) {
                            var content=response.Content.Headers.ContentRange;if(content==null || content.From!=offset || content.To!=Payload.size-1 || content.Length!=Payload.size)throw new Failure("RANGE_RESPONSE");
                        } else throw new Failure("DOWNLOAD_HTTP_"+(int)response.StatusCode);
                        // A declared Content-Length must equal the remaining bytes: resuming at
                        // 400 of 1000 requires 600.
                        if(response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value!=Payload.size-offset)throw new Failure("DOWNLOAD_SIZE");
                        // Disposing the response on cancellation aborts a blocked read; the file
                        // is opened for append only when resuming.
                        using(token.Register(response.Dispose)) using(Stream input=await response.Content.ReadAsStreamAsync()) using(FileStream output=new FileStream(file,offset==0?FileMode.Create:FileMode.Append,FileAccess.Write,FileShare.Read,65536,true)) {
                            byte[] buffer=new byte[65536];long downloaded=offset,last=offset;Stopwatch clock=Stopwatch.StartNew();double lastTime=0,speed=0;State("downloading",new object[]{"bytes",downloaded,"total",Payload.size});int n;
                            while(true) {
                                var read=input.ReadAsync(buffer,0,buffer.Length,token);
                                // Each read has sixty seconds. A timeout that is not a
                                // cancellation becomes DOWNLOAD_STALLED, and an IOException from
                                // the read becomes DOWNLOAD_CONNECTION.
                                if(await Task.WhenAny(read,Task.Delay(60000,token))!=read){token.ThrowIfCancellationRequested();throw new Failure("DOWNLOAD_STALLED");}
                                try{n=await read;}catch(IOException){throw new Failure("DOWNLOAD_CONNECTION");}
                                if(n==0)break;
                                // Bytes beyond the expected size stop the download before they are
                                // written.
                                if(downloaded+n>Payload.size)throw new Failure("DOWNLOAD_OVERSIZE");
                                await output.WriteAsync(buffer,0,n,token);downloaded+=n;double now=clock.Elapsed.TotalSeconds;
                                // Speed is updated at most every 0.2 s as 75% of the old value
                                // plus 25% of the new one. An old 1000 B/s and an instant 2000 B/s
                                // give 1250, and 500000 remaining bytes then show an ETA of 400 s.
                                if(now-lastTime>=0.2){double instant=(downloaded-last)/(now-lastTime);speed=speed==0?instant:speed*0.75+instant*0.25;State("downloading",new object[]{"bytes",downloaded,"total",Payload.size,"etaSeconds",speed>0?(Payload.size-downloaded)/speed:0});lastTime=now;last=downloaded;}
                            }
                            // Flush(true) pushes the bytes to disk; a short stream fails as
                            // DOWNLOAD_TRUNCATED and the next attempt resumes from what was
                            // written.
                            output.Flush(true);if(downloaded!=Payload.size)throw new Failure("DOWNLOAD_TRUNCATED");State("downloading",new object[]{"bytes",downloaded,"total",Payload.size,"etaSeconds",0});
                        }
                    }
                    }
                }
                State("verifying");
                // A hash mismatch moves the file aside, so the next attempt downloads from zero.
                if(Operation("verifying","payload_hash",()=>Hash(file,token))!=Payload.sha256){File.Move(file,Path.Combine(Cache,"rejected-"+Guid.NewGuid().ToString("N")));throw new Failure("PAYLOAD_HASH");}
                // An open handle that admits only readers keeps the verified file from being
                // rewritten while its signature, and in production its online protocol, are
                // checked.
                using(new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read)) {
                    Operation("verifying","payload_signature",()=>VerifyPublisher(file));
                    if(!Payload.development)Operation("verifying","protocol",()=>Native.VerifyOnlineProtocol(file,Payload.helper_sha256));
                }
                return file;
            } catch(Exception exc) {
                // Cancellation always takes precedence over retry handling.
                token.ThrowIfCancellationRequested();
                // The first PAYLOAD_HASH tells the host that a checksum retry is running and
                // repeats the same attempt number; a second one follows the normal rules.
                if(exc is Failure && ((Failure)exc).Code=="PAYLOAD_HASH" && checksumRetries++==0){callback(new Dictionary<string,object>{{"phase","checksum-retry"},{"total",Payload.size}});attempt--;continue;}
                // The last attempt, or an error that FailurePolicy does not class as retryable, is
                // rethrown.
                if(attempt==2 || !FailurePolicy.Retryable(exc))throw;
                Diagnostic("DOWNLOAD_RETRY",exc);lock(sync)retryNow=false;
                // Waits five seconds in 100 ms ticks and reports a countdown every tenth tick:
                // secondsLeft 5, 4, 3, 2, 1. RetryNow or cancellation ends the wait early.
                for(int tick=0;tick<50;tick++) {
                    token.ThrowIfCancellationRequested();lock(sync){if(retryNow)break;}
                    if(tick%10==0)State("retrying",new object[]{"secondsLeft",5-(tick/10),"bytes",File.Exists(file)?new FileInfo(file).Length:0,"total",Payload.size,"attempt",attempt+1,"code",exc is Failure?((Failure)exc).Code:exc.GetType().Name});
                    await Task.Delay(100,token);
                }
            }
        }
        throw new Failure("DOWNLOAD_FAILED");
    }
    private string Slice(string file,CancellationToken token) {
        // The archive is a slice of the downloaded file: the offset must be non-negative, the
        // slice longer than 32 bytes and fully inside the package. For a 1000-byte package and a
        // 300-byte archive, the offset may be at most 700.
        if(Payload.archive_offset<0 || Payload.archive_size<=32 || Payload.archive_offset>Payload.size-Payload.archive_size)throw new Failure("ARCHIVE_CONFIG");
        if(Payload.archive_kind!=null && Payload.archive_kind!="zip" && Payload.archive_kind!="7z")throw new Failure("ARCHIVE_CONFIG");
        // Cached slices are named by their expected hash and reused only if size and hash both
        // match; otherwise the old file is moved aside.
        string archive=Path.Combine(Cache,Payload.archive_sha256+(Payload.archive_kind=="zip"?".zip":".7z"));Owned.PathCheck(archive);
        if(File.Exists(archive)) {
            if(new FileInfo(archive).Length==Payload.archive_size && Hash(archive,token)==Payload.archive_sha256)return archive;
            File.Move(archive,Path.Combine(Cache,"rejected-archive-"+Guid.NewGuid().ToString("N")));
        }
        // CreateNew fails if a file appeared at the archive path in the meantime, and the copy is
        // hashed again after writing.
        using(FileStream input=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read),output=new FileStream(archive,FileMode.CreateNew,FileAccess.Write,FileShare.None)) {
            input.Position=Payload.archive_offset;long remaining=Payload.archive_size;byte[] buffer=new byte[65536];
            while(remaining>0) {
                token.ThrowIfCancellationRequested();int read=input.Read(buffer,0,(int)Math.Min(remaining,buffer.Length));
                if(read==0)throw new Failure("ARCHIVE_TRUNCATED");output.Write(buffer,0,read);remaining-=read;
            }
            output.Flush(true);
        }
        if(Hash(archive,token)!=Payload.archive_sha256)throw new Failure("ARCHIVE_HASH");
        return archive;
    }
    private async Task Extract(string archive,string stage,CancellationToken token,string executable=null,string suppliedSession=null) {
        // Each extraction gets its own session directory, with a Temp folder inside that becomes
        // the child's TEMP and TMP.
        string session=suppliedSession??Guid.NewGuid().ToString(),temporary=Path.Combine(Cache,"session-"+session);Owned.DirectoryCheck(temporary);
        string runnerTemp=Path.Combine(temporary,"Temp");Directory.CreateDirectory(runnerTemp);
        // The pipe's access list drops inherited rules and grants only the current user; the pipe
        // is inbound only and allows a single instance.
        SecurityIdentifier user=WindowsIdentity.GetCurrent().User;PipeSecurity access=new PipeSecurity();access.SetAccessRuleProtection(true,false);access.AddAccessRule(new PipeAccessRule(user,PipeAccessRights.FullControl,AccessControlType.Allow));
        using(NamedPipeServerStream pipe=new NamedPipeServerStream("quavolor-install-"+session,PipeDirection.In,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,4096,4096,access)) {
            // Waiting for a connection starts before the child is launched, so an early connection
            // is not missed.
            Task connected=pipe.WaitForConnectionAsync();
            var variables=new Dictionary<string,string>{{"QUAVOLOR_ONLINE_ARCHIVE",archive??""},{"QUAVOLOR_ONLINE_STAGE",stage??""},{"QUAVOLOR_INSTALL_SESSION",session},{"QUAVOLOR_INSTALL_PARENT",Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture)},{"TEMP",runnerTemp},{"TMP",runnerTemp}};
            // Without an executable, the support folder's runner runs with /S; with one, the
            // downloaded installer stages into the given directory for Target.
            ControlledChild child=new ControlledChild(executable??Path.Combine(support,"payload-runner.exe"),variables,temporary,executable==null?"/S":"/S --quavolor-online-stage /D="+Target);
            jobDrained=false;
            try{
                // Cancelling the linked scope stops the child and disposes the pipe, which ends
                // any pending pipe read.
                using(CancellationTokenSource scope=CancellationTokenSource.CreateLinkedTokenSource(token)) using(scope.Token.Register(()=>{child.Stop();try{pipe.Dispose();}catch{}})) {
                    ProgressFrames frames=new ProgressFrames(session,Payload.file_count);Task reading=Consume(pipe,connected,child,runnerTemp,session,frames,scope.Token);Task<uint> exiting=child.Wait(scope.Token,TimeSpan.FromMinutes(15));
                    try {
                        // Whichever task finishes first is awaited so its error surfaces; an early
                        // non-zero exit fails at once instead of waiting for the pipe to time out.
                        Task first=await Task.WhenAny(reading,exiting);await first;
                        if(first==exiting && await exiting!=0)throw new Failure("NSIS_EXIT_"+(await exiting).ToString(CultureInfo.InvariantCulture));
                        // Success needs both tasks finished, exit code 0 and a terminal progress
                        // frame.
                        await reading;uint code=await exiting;if(code!=0 || !frames.Terminal)throw new Failure("NSIS_EXIT_"+code.ToString(CultureInfo.InvariantCulture));
                    }
                    catch{scope.Cancel();try{await reading;}catch{}try{await exiting;}catch{}token.ThrowIfCancellationRequested();throw;}
                }
            }finally{child.Dispose();jobDrained=child.Drained;}
            // Even after a successful run, an unconfirmed drain still fails the extraction.
            if(!jobDrained)throw new Failure("JOB_DRAIN_UNCONFIRMED");
        }
    }
    private async Task Consume(NamedPipeServerStream pipe,Task connected,ControlledChild child,string temporary,string session,ProgressFrames frames,CancellationToken token) {
        // The child has sixty seconds to connect.
        if(await Task.WhenAny(connected,Task.Delay(60000,token))!=connected){token.ThrowIfCancellationRequested();throw new Failure("PIPE_CONNECT_TIMEOUT");}
        await connected;
        // The connected process must be the extract helper inside the session's Temp folder;
        // PeerImage receives both the client PID and the child's PID.
        uint client;if(!Native.GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(),out client))throw new Failure("PIPE_PEER");
        string peer=Native.PeerImage(client,child.PID);if(!peer.StartsWith(temporary+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetFileName(peer),"quavolor-extract.exe",StringComparison.OrdinalIgnoreCase))throw new Failure("PIPE_PEER_PATH");
        // The helper image stays open with FileShare.Read while it is hashed and while frames are
        // read, so it cannot be rewritten during the session; its hash must equal helper_sha256.
        using(FileStream imageLock=new FileStream(peer,FileMode.Open,FileAccess.Read,FileShare.Read)) {if(Hash(imageLock,token)!=Payload.helper_sha256)throw new Failure("PIPE_PEER_HASH");
        // Frames are newline-terminated ASCII lines of at most 512 bytes; shown holds the last
        // reported percentage.
        byte[] buffer=new byte[1024];List<byte> line=new List<byte>();long shown=-1;
        while(true) {
            Task<int> read=pipe.ReadAsync(buffer,0,buffer.Length,token);
            if(await Task.WhenAny(read,Task.Delay(60000,token))!=read){token.ThrowIfCancellationRequested();throw new Failure("PIPE_STALLED");}
            int n=await read;if(n==0)break;
            for(int i=0;i<n;i++) {
                if(buffer[i]==10) {
                    // Each line is decoded strictly and parsed by ProgressFrames. The percentage
                    // is an integer, so 37 of 200 gives 18, and a zero total gives 0.
                    string text=new UTF8Encoding(false,true).GetString(line.ToArray());line.Clear();frames.Parse(text);long percent=frames.Total==0?0:frames.Completed*100/frames.Total;
                    // State is called only when the percentage changes or the terminal frame
                    // arrives, which keeps events to about one per percent.
                    if(percent!=shown || frames.Terminal){shown=percent;State("installing",new object[]{"copied",frames.Completed,"fileTotal",frames.Total});}
                } else {
                    // A byte above 127 or a line over 512 bytes ends the session as PIPE_FRAME.
                    if(line.Count>=512 || buffer[i]>127)throw new Failure("PIPE_FRAME");line.Add(buffer[i]);
                }
            }
        }
        // A trailing unterminated line means the writer stopped mid-frame.
        if(line.Count!=0)throw new Failure("PIPE_PARTIAL");
        frames.Finish();
        }
    }
    private void VerifyTarget(string app,CancellationToken token,bool existingInstallation=false)
    {
        // Development payloads also pin the main executable's hash; production relies on the
        // publisher check that follows.
        Owned.PathCheck(app);string main=Path.Combine(app,"Quavolor.exe");Owned.PathCheck(main);if(!File.Exists(main) || (Payload.development && Hash(main,token)!=Payload.main_sha256))throw new Failure("INSTALLED_MAIN_HASH");
        VerifyPublisher(main);
        // Existing installs are checked with InstalledTree, while a fresh development stage must
        // hold exactly file_count files.
        if(existingInstallation)InstalledTree.Check(app,token,Owned.PathCheck,Native.DirectoryFinalPath);
        else if(Payload.development && Owned.CountFiles(app,token)!=Payload.file_count)throw new Failure("INSTALLED_FILE_COUNT");
        // The app archive must exist and, in development, match app_sha256.
        string asar=Path.Combine(app,"resources","app.asar");Owned.PathCheck(asar);if(!File.Exists(asar) || (Payload.development && Hash(asar,token)!=Payload.app_sha256))throw new Failure("INSTALLED_ASAR_HASH");
        using(FileStream s=new FileStream(asar,FileMode.Open,FileAccess.Read,FileShare.Read)) using(BinaryReader r=new BinaryReader(s,new UTF8Encoding(false,true))) {
            // The header starts with the value 4, followed by the pickle size, a skipped word and
            // the JSON length. The pickle size must be 8..8388608, the JSON must fit inside it and
            // the pickle must fit in the file. A pickle of 100 with length 90 in a 200-byte file
            // passes all checks.
            if(r.ReadUInt32()!=4)throw new Failure("ASAR_HEADER");uint pickled=r.ReadUInt32();r.ReadUInt32();uint length=r.ReadUInt32();if(pickled<8 || pickled>8388608 || length>pickled-8 || 8UL+pickled>(ulong)s.Length)throw new Failure("ASAR_HEADER");
            var serializer=new JavaScriptSerializer{MaxJsonLength=8388608};var header=serializer.Deserialize<Dictionary<string,object>>(new UTF8Encoding(false,true).GetString(r.ReadBytes((int)length)));
            // package.json's offset is relative to the body, which starts at 8 plus the pickle
            // size; its size is capped at 1048576 and the entry must end inside the file.
            var entry=(Dictionary<string,object>)((Dictionary<string,object>)header["files"])["package.json"];long offset=Convert.ToInt64(entry["offset"],CultureInfo.InvariantCulture),size=Convert.ToInt64(entry["size"],CultureInfo.InvariantCulture);long bodyStart=8L+pickled;if(offset<0 || size<0 || size>1048576 || bodyStart>s.Length-offset-size)throw new Failure("ASAR_PACKAGE");s.Position=bodyStart+offset;var package=serializer.Deserialize<Dictionary<string,object>>(new UTF8Encoding(false,true).GetString(r.ReadBytes((int)size)));
            // The packaged version must equal the payload version exactly; Install treats this
            // mismatch as an install that can be replaced.
            if(!package.ContainsKey("version") || Convert.ToString(package["version"],CultureInfo.InvariantCulture)!=Payload.version)throw new Failure("INSTALLED_VERSION");
        }
    }
    private bool RunningTarget() {
        // Processes whose module path cannot be read are skipped, and every Process object is
        // disposed.
        foreach(Process process in Process.GetProcessesByName("Quavolor")) {try{if(string.Equals(process.MainModule.FileName,Path.Combine(Target,"Quavolor.exe"),StringComparison.OrdinalIgnoreCase))return true;}catch{}finally{process.Dispose();}}
        return false;
    }
    internal async Task Install() {
        // A previous run whose child job was never confirmed drained blocks all further installs.
        if(!jobDrained)throw new Failure("JOB_DRAIN_UNCONFIRMED");
        if(Payload.environment!=null && Payload.environment!="test" && Payload.environment!="production")throw new Failure("CONFIG_ENVIRONMENT");
        // Telemetry is paused and restarted for each run, and reporting is set up before the first
        // State. Windows versions below 10 stop here, after loading has been announced.
        telemetryReady=false;telemetry.Begin();CancellationToken token=cancel.Token;token.ThrowIfCancellationRequested();Owned.DirectoryCheck(Root);Owned.DirectoryCheck(Cache);InitializeReporting();State("loading");Owned.PathCheck(Profile);if(Environment.OSVersion.Version.Major<10)throw new Failure("OS_UNSUPPORTED");
        ExpireDownloads();
        await ResolvePayload(token);
        // Production resolves Target from the registry only after the catalog has been resolved.
        if(!Payload.development)ChooseWindowsTarget();
        if(Directory.Exists(Target))
        {
            // Only the verification codes listed in the filter fall through to reinstall; any
            // other failure aborts the run.
            try
            {
                // An existing install that passes every check ends the run as already-installed,
                // without a download.
                VerifyTarget(Target,token,true);
                if(!Payload.development)RegistrationSnapshot.VerifyInstalled(Target,Payload,null);
                EnsureDevelopmentShortcuts();
                ClearSuccessfulDownloads();callback(new Dictionary<string,object>{{"phase","already-installed"}});
                return;
            }
            catch(Failure ex) when(ex.Code=="INSTALLED_VERSION" || ex.Code=="INSTALLED_MAIN_HASH" || ex.Code=="INSTALLED_ASAR_HASH" || ex.Code=="INSTALLED_FILE_COUNT" || ex.Code=="REGISTRATION_VERIFY"){}
        }
        // Development runs close the running app directly; production closes it later through the
        // downloaded installer.
        if(Payload.development)
            await CloseRunningTarget(token);
        // 2500000000 bytes must be free on Target's drive, and the host is told the shortfall:
        // 500000000 when 2000000000 are free.
        long free=new DriveInfo(Path.GetPathRoot(Target)).AvailableFreeSpace;
        if(free<2500000000L)
        {
            callback(new Dictionary<string,object>{{"phase","disk-space"},{"available",free},{"required",2500000000L},{"shortfall",2500000000L-free}});
            throw new Failure("DISK_SPACE");
        }
        string file=await Download(token);
        token.ThrowIfCancellationRequested();
        // Production hands the verified installer to InstallProduction; development extracts the
        // embedded archive itself.
        if(!Payload.development)await InstallProduction(file,token);
        else{
            // Development stages under Root with a random name.
            string archive=Operation("installing","archive_slice",()=>Slice(file,token));string stage=Path.Combine(Root,"stage-"+Guid.NewGuid().ToString("N"));
            try
            {
                State("installing");
                // The archive is hashed again and held open for reading through extraction, so the
                // bytes extracted are the bytes just verified.
                using(FileStream archiveLock=new FileStream(archive,FileMode.Open,FileAccess.Read,FileShare.Read)) {if(Operation("installing","archive_hash",()=>Hash(archiveLock,token))!=Payload.archive_sha256)throw new Failure("ARCHIVE_HASH");await OperationAsync("extract",()=>Extract(archive,stage,token));}
                token.ThrowIfCancellationRequested();
                // A copy running from Target fails the run here instead of being closed a second
                // time.
                Operation("installing","stage_verify",()=>VerifyTarget(stage,token));Owned.PathCheck(Target);if(RunningTarget())throw new Failure("TARGET_RUNNING");
                lock(sync) {token.ThrowIfCancellationRequested();committing=true;}
                State("committing");
                string previous=Path.Combine(Root,"backup-"+Guid.NewGuid().ToString("N"));bool hadPrevious=Directory.Exists(Target);if(hadPrevious)Directory.Move(Target,previous);
                // Only a failed move of the stage is rolled back, and if restoring the previous
                // tree also fails, ROLLBACK_FAILED replaces the error.
                try{Directory.Move(stage,Target);}catch{if(hadPrevious) {try{Directory.Move(previous,Target);}catch{throw new Failure("ROLLBACK_FAILED");}}throw;}
                EnsureDevelopmentShortcuts();
                // The previous tree is removed only after the new one is in place.
                ClearSuccessfulDownloads();if(hadPrevious)CleanupStage(previous);State("done",new object[]{"version",Payload.version});
            }
            finally{CleanupStage(stage);}
        }
    }
    internal void Launch()
    {
        // The installed tree is verified again before launch; the identity handoff goes to the
        // development profile or to a folder under roaming application data.
        Owned.PathCheck(Target);VerifyTarget(Target,CancellationToken.None,true);if(Identity!=null) Identity.Handoff(Payload.development?Profile:Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"Quavolor Installer"),Payload.version);
        // With UseShellExecute false, the child's environment starts as a copy of this process's
        // environment, so variables are set or removed explicitly.
        ProcessStartInfo start=new ProcessStartInfo(Path.Combine(Target,"Quavolor.exe"),Payload.development?DevelopmentShortcuts.Arguments(Profile):""){UseShellExecute=false,WorkingDirectory=Target};
        if(Payload.development)start.EnvironmentVariables["WB_ELECTRON_USER_DATA"]=Profile;else start.EnvironmentVariables.Remove("WB_ELECTRON_USER_DATA");
        // Test runs point the app's backend variables at the same origin the installer used.
        if(Payload.environment=="test") {start.EnvironmentVariables["WB_AUTH_GATEWAY_URL"]=Payload.BackendOrigin;start.EnvironmentVariables["VELTENOR_CLOUD_API_URL"]=Payload.BackendOrigin;}
        start.EnvironmentVariables["VELTENOR_DESKTOP_DEV_AUTH_BYPASS"]="0";start.EnvironmentVariables.Remove("ELECTRON_RUN_AS_NODE");start.EnvironmentVariables.Remove("NODE_TLS_REJECT_UNAUTHORIZED");
        // Only the PID is kept; the process handle is released before launched is reported.
        Process child=Process.Start(start);if(child==null)throw new Failure("APP_LAUNCH");int pid=child.Id;child.Dispose();State("launched",new object[]{"pid",pid});
    }
    private async Task OperationAsync(string name,Func<Task> work)
    {
        // Emits started, then finished or failed with the elapsed milliseconds, and rethrows so
        // the wrapper never changes the outcome.
        var watch=Stopwatch.StartNew();State("installing",new object[]{"operation",name,"operationState","started"});
        try{await work();State("installing",new object[]{"operation",name,"operationState","finished","operationMs",watch.ElapsedMilliseconds});}
        catch{State("installing",new object[]{"operation",name,"operationState","failed","operationMs",watch.ElapsedMilliseconds});throw;}
    }
    private T Operation<T>(string current,string name,Func<T> work)
    {
        // Synchronous form that reports under the given phase and returns the result unchanged.
        var watch=Stopwatch.StartNew();State(current,new object[]{"operation",name,"operationState","started"});
        try{T value=work();State(current,new object[]{"operation",name,"operationState","finished","operationMs",watch.ElapsedMilliseconds});return value;}
        catch{State(current,new object[]{"operation",name,"operationState","failed","operationMs",watch.ElapsedMilliseconds});throw;}
    }
    private void Operation(string current,string name,System.Action work)
    {
        // Adapts a void action to the generic form; the returned true is discarded.
        Operation<bool>(current,name,()=>{work();return true;});
    }
}
