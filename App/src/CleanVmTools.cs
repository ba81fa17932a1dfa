/*
 * Fetches, checks and unpacks a helper runtime into a locked-down folder under the machine-wide
 * application data directory. Ensure drives the flow. It secures Root and reuses an existing
 * helper folder only after LockRuntime rehashes every manifest entry. Otherwise it downloads three
 * executables with Download, unpacks them with Run in a fixed order, verifies the staged tree and
 * moves it into place. Download checks every hop, redirects included, with Allowed, and compares
 * each finished file with a fixed expected hash before keeping it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Markup;

namespace AlleZa {
/// Background VM tools cannot show a console.
internal static class CleanVmTools
{
    /// <summary>
    /// Expected hashes of the three downloads, compared with BootMedia.Hash results so that a
    /// changed file is rejected before anything runs.
    /// </summary>
    internal const string QemuHash="f98a8aeb5f7faea9765b6dee28316c266cd179d80354a2fed8e50176f9a2e59f";
    internal const string SevenHash="d54bf805f9f3704d1e8db2fa3498ae7ef2df0312b40b558e7c71c734430a665d";
    internal const string BootstrapHash="256feca8e274e5da655e2a284fabafd9f554365eb164862089dacd4e8276d282";
    /// <summary>
    /// Recomputed on each access; Ensure passes it through Protect before placing anything under
    /// it.
    /// </summary>
    internal static string Root{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"ZALDAVO","CleanBuilder");}}
    internal static string Resource(string name)
    {
        // The manifest resource name is the requested name with the "AlleZa." prefix; an absent
        // resource throws instead of returning null.
        using(Stream s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AlleZa."+name))
        {
            if(s==null)throw new IOException("Missing clean-build resource.");
            using(StreamReader r=new StreamReader(s))return r.ReadToEnd();
        }
    }
    internal static void Protect(string path)
    {
        BootMedia.SafeShellPath(path);
        Directory.CreateDirectory(path);
        DirectorySecurity acl=new DirectorySecurity();
        // Turns off inheritance and discards inherited rules, so only the rules added below apply
        // to the folder.
        acl.SetAccessRuleProtection(true,false);
        acl.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null));
        foreach(WellKnownSidType sid in new[]{WellKnownSidType.BuiltinAdministratorsSid,WellKnownSidType.LocalSystemSid})
            acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
        // Users get read and execute only, so they can run the helper but not replace it;
        // Administrators and SYSTEM keep full control, inherited by files and subfolders.
        acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid,null),FileSystemRights.ReadAndExecute,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
        Directory.SetAccessControl(path,acl);
    }
    internal static bool Allowed(Uri u)
    {
        return u!=null && u.Scheme=="https" && u.IsDefaultPort && u.UserInfo=="" && new[]{"github.com","release-assets.githubusercontent.com","qemu.weilnetz.de"}.Contains(u.Host,StringComparer.OrdinalIgnoreCase);
    }
    internal static void Download(string url,string target,string hash,CancellationToken token,Action<string> progress)
    {
        BootMedia.SafeShellPath(target);
        // A cached target is never downloaded again: it either matches the hash and is reused, or
        // the call throws.
        if(File.Exists(target)){if(BootMedia.Hash(target)==hash)return;throw new IOException("A cached build helper failed verification: "+target);}
        // Bytes go to a uniquely named partial file that the finally deletes on every exit, so
        // target only ever appears after the hash matches.
        string temp=target+".partial-"+Guid.NewGuid().ToString("N");
        // OR keeps the protocols already enabled process-wide and adds TLS 1.2.
        Uri current=new Uri(url);ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
        try{
            // Six requests at most; each 3xx response uses one attempt, so a seventh hop is never
            // made and the error below is thrown.
            for(int attempt=0;attempt<6;attempt++)
            {
                token.ThrowIfCancellationRequested();
                if(!Allowed(current))throw new IOException("Build-helper download redirected outside its approved publisher.");
                // Automatic redirects are off so that every Location is resolved and passed
                // through Allowed by this loop.
                HttpWebRequest req=(HttpWebRequest)WebRequest.Create(current);req.AllowAutoRedirect=false;req.Timeout=30000;req.ReadWriteTimeout=30000;req.UserAgent="MELRORIA/0.37.0";
                using(CancellationTokenRegistration stop=token.Register(req.Abort))
                {
                    try{
                        using(HttpWebResponse r=(HttpWebResponse)req.GetResponse())
                        {
                            int code=(int)r.StatusCode;
                            // Location is resolved against the current URI, so relative redirects
                            // work; continue disposes this response first.
                            if(code>=300&&code<400){current=new Uri(current,r.Headers["Location"]);continue;}
                            // 268435456 bytes is 256 MiB. ContentLength is -1 when undeclared,
                            // which passes here; the running count in the loop enforces the same
                            // cap.
                            if(code!=200|| r.ContentLength>268435456)throw new IOException("Unexpected build-helper download.");
                            using(Stream input=r.GetResponseStream())using(FileStream output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                            {
                                byte[] buffer=new byte[65536];long read=0;int n;Stopwatch clock=Stopwatch.StartNew();long lastShown=0;
                                while((n=input.Read(buffer,0,buffer.Length))>0)
                                {
                                    token.ThrowIfCancellationRequested();read+=n;if(read>268435456)throw new IOException("Build-helper download is too large.");
                                    output.Write(buffer,0,n);
                                    // Progress at most about every two seconds, in whole MB;
                                    // 5,500,000 bytes shows as 5 MB.
                                    if(clock.ElapsedMilliseconds-lastShown>2000){lastShown=clock.ElapsedMilliseconds;progress("Clean build: downloading verified helper · "+(read/1048576)+" MB");}
                                }
                                // An empty body fails, and so does any mismatch with a declared
                                // length; an undeclared length only needs a nonempty body.
                                if(read==0||(r.ContentLength>=0&&read!=r.ContentLength))throw new IOException("Incomplete build-helper download.");
                            }
                            if(BootMedia.Hash(temp)!=hash)throw new IOException("Build-helper checksum failed. Nothing was executed.");
                            File.Move(temp,target);
                            return;
                        }
                    }catch(WebException){token.ThrowIfCancellationRequested();throw;}
                }
            }
            throw new IOException("Too many build-helper download redirects.");
        }finally{if(File.Exists(temp))File.Delete(temp);}
    }
    internal static void Run(string exe,string args,string cwd,string log,CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using(StreamWriter writer=new StreamWriter(log,false))
        using(Process p=new Process{StartInfo=new ProcessStartInfo(exe,args){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=cwd,RedirectStandardOutput=true,RedirectStandardError=true,RedirectStandardInput=true}})
        {
            // Closing standard input at once means the child never waits for input.
            p.Start();p.StandardInput.Close();
            object sync=new object();
            // Both streams go line by line into one log that is overwritten each run; the lock
            // keeps the two reader tasks from interleaving inside a line.
            Action<StreamReader> drain=delegate(StreamReader r){for(string line;(line=r.ReadLine())!=null;)lock(sync)writer.WriteLine(line);};
            Task output=Task.Run(delegate{drain(p.StandardOutput);});
            Task error=Task.Run(delegate{drain(p.StandardError);});
            try{
                Stopwatch clock=Stopwatch.StartNew();
                // Polls every 250 ms so that cancellation and the 15-minute limit are noticed
                // while the child runs.
                while(!p.WaitForExit(250)){token.ThrowIfCancellationRequested();if(clock.Elapsed.TotalMinutes>15)throw new IOException("Build-helper extraction timed out.");}
                // The readers must finish before the exit code is checked, so the log is complete
                // when the error names it.
                Task.WaitAll(output,error);
                if(p.ExitCode!=0)throw new IOException("Build-helper extraction failed. See "+log);
            }finally{if(!p.HasExited){p.Kill();p.WaitForExit();}Task.WaitAll(output,error);}
        }
    }
    internal static Dictionary<string,string> Manifest()
    {
        Dictionary<string,string> files=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        foreach(string line in Resource("CleanVmRuntime.tsv").Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries))
        {
            string[] f=line.Split('\t');
            // Each nonblank line must be a 64-character lowercase hex hash, a tab and a relative
            // path without "..", a colon or a root; a duplicate path, compared case-insensitively,
            // fails too.
            if(f.Length!=2 || !Regex.IsMatch(f[0],"^[a-f0-9]{64}$") || f[1].Contains("..") || f[1].Contains(":") || Path.IsPathRooted(f[1]) || files.ContainsKey(f[1]))throw new IOException("Invalid build-helper manifest.");
            files[f[1]]=f[0];
        }
        return files;
    }
    internal static List<FileStream> LockRuntime(string root)
    {
        List<FileStream> locks=new List<FileStream>();
        try{
            foreach(KeyValuePair<string,string> item in Manifest())
            {
                string p=Path.Combine(root,item.Key);BootMedia.SafeShellPath(p);
                // FileShare.Read stops other writers while the stream stays open. The hash is read
                // from this same handle, so the verified bytes are the ones held.
                FileStream s=new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.Read);locks.Add(s);
                using(SHA256 sha=SHA256.Create())
                {
                    // Lowercase hex without dashes, matching the form Manifest accepts.
                    string actual=BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant();
                    if(actual!=item.Value)throw new IOException("Build helper changed: "+item.Key);
                }
            }
            return locks;
        }catch{foreach(FileStream s in locks)s.Dispose();throw;}
    }
    internal static string Ensure(CancellationToken token,Action<string> progress)
    {
        Protect(Root);
        string helper=Path.Combine(Root,"qemu-20260811");
        // An existing helper folder is reused only if every manifest file matches; otherwise
        // LockRuntime throws. Its streams are released at once.
        if(Directory.Exists(helper)){foreach(FileStream s in LockRuntime(helper))s.Dispose();return helper;}
        string work=Path.Combine(Root,"setup-"+Guid.NewGuid().ToString("N"));
        Protect(work);
        progress("Clean build: preparing the temporary-machine helper (one-time download).");
        string seven=Path.Combine(work,"7zr.exe"),sevenSetup=Path.Combine(work,"7zsetup.exe"),qemu=Path.Combine(work,"qemu-setup.exe"),sevenDir=Path.Combine(work,"7zip"),staging=Path.Combine(work,"runtime");
        Download("https://github.com/ip7z/7zip/releases/download/26.04/7zr.exe",seven,BootstrapHash,token,progress);
        Download("https://github.com/ip7z/7zip/releases/download/26.04/7z2604-x64.exe",sevenSetup,SevenHash,token,progress);
        Download("https://qemu.weilnetz.de/w64/qemu-w64-setup-20260811.exe",qemu,QemuHash,token,progress);
        // Order matters: seven unpacks sevenSetup into sevenDir, and the 7z.exe found there then
        // unpacks the qemu download into staging.
        Run(seven,"x "+Format.Quote(sevenSetup)+" -o"+Format.Quote(sevenDir)+" -y",work,Path.Combine(work,"unpack-7zip.log"),token);
        Run(Path.Combine(sevenDir,"7z.exe"),"x "+Format.Quote(qemu)+" -o"+Format.Quote(staging)+" -y",work,Path.Combine(work,"unpack-qemu.log"),token);
        // Staging is checked before the move, so helper only appears with verified contents.
        foreach(FileStream s in LockRuntime(staging))s.Dispose();
        Directory.Move(staging,helper);
        progress("Clean build: helper downloaded and verified.");
        return helper;
    }
}
}
