/*
 * Hashes and structurally checks recovered copies, keeps the findings in a health.xml sidecar in
 * each folder, and flags copies whose contents are identical. FileHealth.Check reads a file once
 * to get its SHA-256 digest and to see whether it holds any non-zero byte. It then picks a
 * container walker or inspector by extension and turns the exceptions they throw into a status and
 * detail. HealthStore.Set copies a result onto a RecoveredFile, and Save writes those results to
 * the sidecar. Apply restores them only while the file's length and last-write ticks are
 * unchanged. MarkDuplicates groups copies by the stored digest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography;

namespace AlleZa {
public static class HealthStore {
    /// <summary>
    /// Restores saved results onto the given files and quietly ignores a missing, oversized or
    /// unreadable sidecar. An entry is applied only if its relative path matches a file
    /// (case-insensitive), its length and write ticks equal the file on disk now, its status is one
    /// of the listed strings, and its digest is 64 hex characters.
    /// </summary>
    public static void Apply(string folder, IList<RecoveredFile> files) {
        string path=Path.Combine(folder,"health.xml");
        if(!File.Exists(path))return;
        try{
            Safety.RejectReparsePoints(path);
            // Oversized reports are skipped before parsing; the reader settings below also cap the
            // character count and refuse DTDs and external resolution.
            if(new FileInfo(path).Length>16777216)return;
            var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=16777216};
            List<HealthResult> results;
            using(var reader=XmlReader.Create(path,settings)) results=(List<HealthResult>)new XmlSerializer(typeof(List<HealthResult>)).Deserialize(reader);
            var byPath=files.ToDictionary(f=>SelectionStore.RelativeFile(folder,f.Path),StringComparer.OrdinalIgnoreCase);
            foreach(var result in results){
                RecoveredFile file;
                if(result.RelativePath==null||!byPath.TryGetValue(result.RelativePath,out file))continue;
                var info=new FileInfo(file.Path);
                // A copy rewritten after it was checked has different ticks or length, so its
                // stale digest and status are dropped rather than shown.
                if(info.Length!=result.Length||info.LastWriteTimeUtc.Ticks!=result.WriteTicks)continue;
                if(!new[]{"Structure checked","Possible damage","All zeros","Empty","Not checked","Unreadable"}.Contains(result.Status))continue;
                // 64 hex characters is the length of a SHA-256 digest written as hex, which is the
                // form Check produces.
                if(result.Digest==null||result.Digest.Length!=64||result.Digest.Any(c=>!Uri.IsHexDigit(c)))continue;
                Set(file,result);
            }
        }
        catch(IOException){}catch(InvalidOperationException){}catch(XmlException){}catch(UnauthorizedAccessException){}
    }
    /// <summary>
    /// CheckedWriteTicks keeps the write time seen when checking; Save persists it, so Apply can
    /// later compare it with the file.
    /// </summary>
    public static void Set(RecoveredFile file,HealthResult result){file.Health=result.Status;file.HealthDetail=result.Detail;file.Digest=result.Digest;file.CheckedWriteTicks=result.WriteTicks;}
    /// <summary>
    /// Only files that already have a digest are saved. The report is written to a uniquely named
    /// temp file opened with CreateNew, then swapped in with File.Replace, or moved when no report
    /// exists yet. The finally block removes any temp file left behind.
    /// </summary>
    public static void Save(string folder,IEnumerable<RecoveredFile> files){
        Safety.RejectReparsePoints(folder);
        string path=Path.Combine(folder,"health.xml");
        Safety.RejectReparsePoints(path);
        var results=files.Where(f=>!string.IsNullOrEmpty(f.Digest)).Select(f=>new HealthResult{RelativePath=SelectionStore.RelativeFile(folder,f.Path),Length=f.Length,WriteTicks=f.CheckedWriteTicks,Status=f.Health,Detail=f.HealthDetail,Digest=f.Digest}).ToList();
        string temp=Path.Combine(folder,"health-"+Guid.NewGuid().ToString("N")+".tmp");
        try{
        using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))new XmlSerializer(typeof(List<HealthResult>)).Serialize(stream,results);
        // An over-limit report throws after writing; the finally block deletes the temp file, so
        // any earlier health.xml stays untouched.
        if(new FileInfo(temp).Length>16777216)throw new IOException("The health report exceeds the 16 MiB saved-report limit; findings remain available in this open session.");
        if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);
        }finally{if(File.Exists(temp))File.Delete(temp);}
    }
    /// <summary>
    /// Clears every DuplicateOf first, then groups hashed files by length plus digest. In each
    /// group, copies with an OriginalPath sort ahead of those without, then by path. The first copy
    /// stays unmarked and the rest point to its Name. Example: three identical photos where only
    /// C:\b.jpg has an OriginalPath, so the other two get DuplicateOf set to b.jpg.
    /// </summary>
    public static void MarkDuplicates(IEnumerable<RecoveredFile> files){
        var all=files.ToList();foreach(var f in all)f.DuplicateOf=null;
        foreach(var group in all.Where(f=>!string.IsNullOrEmpty(f.Digest)).GroupBy(f=>f.Length+":"+f.Digest)){
            var ordered=group.OrderBy(f=>string.IsNullOrEmpty(f.OriginalPath)?1:0).ThenBy(f=>f.Path,StringComparer.OrdinalIgnoreCase).ToList();
            foreach(var f in ordered.Skip(1))f.DuplicateOf=ordered[0].Name;
        }
    }
}

public static class FileHealth {
    public static readonly string[] Photos=new[]{"jpg","jpeg","png","gif","bmp","tif","tiff"};
    public static readonly string[] Videos=new[]{"mp4","m4v","mov","avi","mkv","webm","wmv","mpg","mpeg","m2ts","mts","ts"};
    public static readonly string[] Documents=new[]{"docx","docm","xlsx","xlsm","pptx","pptm","txt","csv","log","xml","json","pdf","doc","xls","ppt","rtf"};
    /// <summary>
    /// Compares the extension lowercased and without its dot; a null or extensionless path gives
    /// "Other".
    /// </summary>
    public static string Category(string path){string ext=Path.GetExtension(path??"").TrimStart('.').ToLowerInvariant();
        if(Photos.Contains(ext))return "Photos";if(Videos.Contains(ext))return "Videos";if(Documents.Contains(ext))return "Documents";return "Other";
    }
    /// <summary>
    /// Starts as "Not checked" and streams the whole file in 1 MiB blocks, hashing each block and
    /// reporting (bytes read, total length) to progress. Empty, all-zero and structural verdicts
    /// follow, in that order.
    /// </summary>
    public static HealthResult Check(string path,System.Threading.CancellationToken token,Action<long,long> progress=null){
        Safety.RequireLocalPath(Path.GetFullPath(path));Safety.RejectReparsePoints(path);token.ThrowIfCancellationRequested();
        var r=new HealthResult{Status="Not checked",Detail="No structural checker for this format. Non-zero data is not proof of intact contents."};
        using(var f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,1048576,FileOptions.SequentialScan)){
        r.Length=f.Length;r.WriteTicks=new FileInfo(path).LastWriteTimeUtc.Ticks;bool hasData=false;byte[] buffer=new byte[1048576];long total=0;
        using(var sha=System.Security.Cryptography.SHA256.Create()){
        int read;while((read=f.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();sha.TransformBlock(buffer,0,read,buffer,0);
        // HasData is only called until the first block with data is found, so later blocks are
        // hashed but not scanned.
        if(!hasData)hasData=ContentInspector.HasData(buffer,read);total+=read;if(progress!=null)progress(total,f.Length);}
        // The digest is lowercase hex without dashes, which is the format Apply accepts.
        sha.TransformFinalBlock(new byte[0],0,0);r.Digest=BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant();}
        token.ThrowIfCancellationRequested();
        // Zero length is tested before all-zeros because an empty file also has no non-zero data
        // and would otherwise be reported as all zeros.
        if(f.Length==0){r.Status="Empty";r.Detail="This copy is zero bytes long. Empty files can be legitimate; there is no media content to preview.";return r;}
        if(!hasData){r.Status="All zeros";r.Detail="This copy contains only zero bytes. No photo, video or document data is present. A surviving name and size do not mean the contents survived.";return r;}
        string ext=Path.GetExtension(path??"").TrimStart('.').ToLowerInvariant();
        // NotSupportedException keeps "Not checked" and adds its reason; InvalidDataException and
        // XmlException become "Possible damage". Other exceptions, including cancellation, leave
        // the method.
        try{string check=null;
        // A null from the structure inspector is turned into NotSupportedException. Office
        // packages are also run through DocumentText, so a missing or unreadable XML part counts
        // as damage.
        if(new[]{"jpg","jpeg","png","zip","docx","docm","xlsx","xlsm","pptx","pptm"}.Contains(ext)){check=MetadataRecovery.InspectRecoveredStructure(path,ext,token);if(check==null)throw new NotSupportedException("This file exceeds the checker limits or uses an unsupported archive layout.");if(new[]{"docx","docm","xlsx","xlsm","pptx","pptm"}.Contains(ext))DocumentText(path,token);}
        else if(new[]{"mp4","m4v","mov"}.Contains(ext))check=CheckMp4(f,token);
        else if(ext=="mts"||ext=="m2ts"||ext=="ts")check=MetadataRecovery.InspectTransport(path,token);
        else if(ext=="avi")check=CheckAvi(f,token);
        else if(ext=="mkv"||ext=="webm")check=CheckMatroska(f,token);
        else if(new[]{"txt","csv","log","xml","json"}.Contains(ext)){DocumentText(path,token);r.Detail="Text excerpt is readable. The complete document and its syntax have not been validated.";return r;}
        // Extensions with no branch leave check null, so the default "Not checked" result is
        // returned.
        if(check!=null){r.Status="Structure checked";r.Detail=check+" This does not certify every pixel, frame, document feature or original byte. Preview before relying on it.";}
        }catch(NotSupportedException x){r.Detail=x.Message+" File integrity remains unverified.";}catch(InvalidDataException x){r.Status="Possible damage";r.Detail=x.Message+" The contents may be incomplete, damaged, or labelled with the wrong file type.";}
        catch(XmlException){r.Status="Possible damage";r.Detail="A document XML part could not be read safely. The package may be damaged or unsupported.";}
        return r;
        }
    }
    /// <summary>
    /// The bounds test is written as at &gt; Length-count rather than at+count &gt; Length, so a
    /// huge offset cannot overflow. The loop repeats because one Read may return fewer bytes than
    /// asked.
    /// </summary>
    static byte[] Read(FileStream file,long at,int count){if(at<0||count<0||at>file.Length-count)throw new InvalidDataException("A declared section extends beyond the end of this copy.");file.Position=at;var b=new byte[count];int n=0;while(n<count){int r=file.Read(b,n,count-n);if(r==0)throw new InvalidDataException("Unexpected end of file.");n+=r;}return b;}
    /// <summary>
    /// Reads count bytes as a big-endian unsigned number; for example, bytes 00 00 01 00 give 256.
    /// </summary>
    static ulong Big(byte[] b,int at,int count){ulong v=0;for(int i=0;i<count;i++)v=(v<<8)|b[at+i];return v;}
    /// <summary>
    /// Walks only the top-level MP4/MOV boxes, checking that each length fits in the file and that
    /// moov and non-empty mdat are present.
    /// </summary>
    static string CheckMp4(FileStream f,System.Threading.CancellationToken token){
        long p=0;int count=0;bool moov=false,mdat=false,fragments=false,ftyp=false;
        while(p<f.Length){token.ThrowIfCancellationRequested();if(++count>100000)throw new NotSupportedException("Too many container sections for this check.");
            var h=Read(f,p,8);ulong size=Big(h,0,4);int hs=8;string type=System.Text.Encoding.ASCII.GetString(h,4,4);
            // A size of 1 means a 64-bit length follows the type, so the header is 16 bytes; a
            // size of 0 means the box runs to the end of the file.
            if(size==1){size=Big(Read(f,p+8,8),0,8);hs=16;}else if(size==0)size=(ulong)(f.Length-p);
            // Rejecting sizes smaller than the header also makes sure p always advances, so the
            // loop cannot stall.
            if(size<(ulong)hs||size>(ulong)(f.Length-p))throw new InvalidDataException("A video container section is truncated or has an invalid length.");
            if(type=="moov"){if(size<16)throw new InvalidDataException("Movie metadata is empty.");moov=true;}
            if(type=="mdat"&&size>(ulong)hs)mdat=true;if(type=="moof")fragments=true;if(type=="ftyp")ftyp=true;
            p+=(long)size;
        }
        if(!moov||!mdat)throw new InvalidDataException("Required movie metadata or media data is missing.");
        // A file with no ftyp box is still accepted, and the message notes a QuickTime-style
        // container.
        return "MP4/MOV top-level section lengths and presence of movie/media sections checked"+(fragments?" (fragmented container)":"")+(ftyp?".":" (QuickTime-style container).");
    }
    /// <summary>
    /// Walks consecutive RIFF chunks: the first must be "AVI " and any later ones "AVIX". Sizes are
    /// little-endian 32-bit, and each chunk must fit in what remains of the file.
    /// </summary>
    static string CheckAvi(FileStream f,System.Threading.CancellationToken token){long p=0;bool first=true,hdrl=false,movi=false;int count=0;
        while(p<f.Length){token.ThrowIfCancellationRequested();var h=Read(f,p,12);long size=BitConverter.ToUInt32(h,4);string type=System.Text.Encoding.ASCII.GetString(h,8,4);
        if(System.Text.Encoding.ASCII.GetString(h,0,4)!="RIFF"||size<4||size>f.Length-p-8||(first?type!="AVI ":type!="AVIX"))throw new InvalidDataException("AVI RIFF section is missing or truncated.");
        // Child chunks must fit inside their RIFF chunk; the count limit bounds the work spent on
        // files with very many tiny chunks.
        long end=p+8+size;long q=p+12;while(q<end){token.ThrowIfCancellationRequested();if(++count>100000)throw new NotSupportedException("Too many AVI sections for this check.");if(end-q<8)throw new InvalidDataException("Incomplete AVI section header.");var ch=Read(f,q,8);long csize=BitConverter.ToUInt32(ch,4);if(csize>end-q-8)throw new InvalidDataException("AVI section extends beyond its container.");
        if(System.Text.Encoding.ASCII.GetString(ch,0,4)=="LIST"&&csize>=4){string n=System.Text.Encoding.ASCII.GetString(Read(f,q+8,4));if(n=="hdrl")hdrl=true;if(n=="movi"&&csize>4)movi=true;}
        // Chunks are padded to even length. For example, csize 5 moves q by 8+5+1 = 14. q must
        // land exactly on the RIFF end, and the next RIFF chunk starts after the outer padding
        // byte.
        q+=8+csize+(csize&1);}if(q!=end)throw new InvalidDataException("AVI section padding is incomplete.");p=end+(size&1);first=false;}
        if(!hdrl||!movi)throw new InvalidDataException("AVI header or movie section is missing.");
        return "AVI RIFF/LIST boundaries and header/movie presence checked. Encoded frames and indexes were not decoded.";
    }
    /// <summary>
    /// Decodes an EBML variable-length integer, whose width is the position of the first set bit in
    /// the first byte. IDs keep that marker bit and may be at most 4 bytes. Sizes drop it, and all
    /// value bits set means unknown size; for example, 0x81 is a 1-byte size of 1 and 0xFF is
    /// unknown.
    /// </summary>
    static ulong Vint(FileStream f,ref long p,bool id,out bool unknown){byte b=Read(f,p++,1)[0];int width=1,bit=0x80;for(;width<=8&&(b&bit)==0;width++,bit>>=1);
        if(width>8||(id&&width>4))throw new InvalidDataException("Invalid EBML element header.");ulong v=id?b:(ulong)(b&(bit-1));for(int i=1;i<width;i++)v=(v<<8)|Read(f,p++,1)[0];unknown=!id&&v==((1UL<<(7*width))-1);return v;
    }
    static string CheckMatroska(FileStream f,System.Threading.CancellationToken token){
        // The file must start with the EBML header element, which is skipped whole.
        long p=0;bool unknown;ulong id=Vint(f,ref p,true,out unknown);ulong size=Vint(f,ref p,false,out unknown);if(id!=0x1A45DFA3||unknown||size>(ulong)(f.Length-p))throw new InvalidDataException("Matroska/WebM EBML header is missing or truncated.");p+=(long)size;
        // The segment may have unknown size, in which case it is treated as running to the end of
        // the file.
        id=Vint(f,ref p,true,out unknown);size=Vint(f,ref p,false,out unknown);if(id!=0x18538067||(!unknown&&size>(ulong)(f.Length-p)))throw new InvalidDataException("Matroska segment is missing or truncated.");
        // Scans the segment's top-level elements; the three IDs tested are Matroska's Info, Tracks
        // and Cluster elements, each required to be non-empty.
        long segment=unknown?f.Length:p+(long)size;bool info=false,tracks=false,clusters=false;int count=0;
        while(p<segment){token.ThrowIfCancellationRequested();if(++count>1000000)throw new NotSupportedException("Too many Matroska sections for this check.");id=Vint(f,ref p,true,out unknown);size=Vint(f,ref p,false,out unknown);if(unknown)throw new NotSupportedException("Live/unknown-length Matroska sections need a decoder; this checker cannot establish their completeness.");
            if(p>segment||size>(ulong)(segment-p))throw new InvalidDataException("A Matroska section is truncated.");if(id==0x1549A966&&size>0)info=true;if(id==0x1654AE6B&&size>0)tracks=true;if(id==0x1F43B675&&size>0)clusters=true;p+=(long)size;
        }
        if(!info||!tracks||!clusters)throw new InvalidDataException("Track information, segment information or media clusters are missing.");
        // Trailing bytes after the segment are reported as unsupported, not as damage.
        if(segment!=f.Length)throw new NotSupportedException("Additional data after this Matroska segment needs a multi-segment decoder.");
        return "Matroska/WebM top-level element lengths and track/info/media presence checked. Frames inside clusters were not decoded.";
    }
    /// <summary>
    /// A missing part counts as damage, while a part over 4 MiB uncompressed is only unsupported.
    /// Parsing prohibits DTDs and uses no resolver.
    /// </summary>
    static XmlDocument LoadXml(System.IO.Compression.ZipArchiveEntry entry,System.Threading.CancellationToken token){if(entry==null)throw new InvalidDataException("A required document part is missing.");if(entry.Length>4194304)throw new NotSupportedException("This document part is too large for the text preview.");token.ThrowIfCancellationRequested();var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=4194304};var doc=new XmlDocument{XmlResolver=null};using(var s=entry.Open())using(var r=XmlReader.Create(s,settings))doc.Load(r);return doc;}
    public static string DocumentText(string path,System.Threading.CancellationToken token){
        Safety.RequireLocalPath(Path.GetFullPath(path));Safety.RejectReparsePoints(path);
        string ext=Path.GetExtension(path).ToLowerInvariant();token.ThrowIfCancellationRequested();
        if(new[]{".txt",".csv",".log",".xml",".json"}.Contains(ext)){
            // Detects a BOM and otherwise reads UTF-8, taking at most 16000 characters. A NUL
            // means binary data. The end marker is added whenever the buffer fills, even if the
            // file ends exactly there.
            using(var reader=new System.IO.StreamReader(path,Encoding.UTF8,true)){char[] buffer=new char[16000];int n=reader.ReadBlock(buffer,0,buffer.Length);if(buffer.Take(n).Any(c=>c=='\0'))throw new NotSupportedException("This text contains binary/null data.");return new string(buffer,0,n)+(n==buffer.Length?"\n[Excerpt ends here]":"");}
        }
        if(!new[]{".docx",".docm",".xlsx",".xlsm",".pptx",".pptm"}.Contains(ext))throw new NotSupportedException("Text preview is available for TXT/CSV, Word DOCX, Excel XLSX and PowerPoint PPTX files.");
        // The size limit is checked before the archive is opened, and the part count right after.
        if(new FileInfo(path).Length>512L*1024*1024)throw new NotSupportedException("This document exceeds the 512 MiB preview limit.");
        using(var input=File.OpenRead(path))using(var archive=new System.IO.Compression.ZipArchive(input,System.IO.Compression.ZipArchiveMode.Read)){
            if(archive.Entries.Count>20000)throw new NotSupportedException("Too many document parts for preview.");
            var text=new StringBuilder();
            if(ext.StartsWith(".doc")){
                // Joins the text runs of each paragraph onto one line and stops after the
                // paragraph that pushes the text past 16000 characters.
                var doc=LoadXml(archive.GetEntry("word/document.xml"),token);foreach(XmlNode para in doc.SelectNodes("//*[local-name()='p']")){token.ThrowIfCancellationRequested();foreach(XmlNode node in para.SelectNodes(".//*[local-name()='t']"))text.Append(node.InnerText);text.AppendLine();if(text.Length>16000)break;}
            }else if(ext.StartsWith(".ppt")){
                // Takes at most 10 slide parts in name order; this is string order, so slide10.xml
                // comes before slide2.xml.
                foreach(var entry in archive.Entries.Where(e=>System.Text.RegularExpressions.Regex.IsMatch(e.FullName,@"^ppt/slides/slide\d+\.xml$")).OrderBy(e=>e.FullName).Take(10)){
                    var slide=LoadXml(entry,token);text.AppendLine(entry.Name);foreach(XmlNode node in slide.SelectNodes("//*[local-name()='t']")){text.AppendLine(node.InnerText);if(text.Length>16000)break;}if(text.Length>16000)break;
                }
            }else{
                // Loads up to 10000 shared strings, which cells of type "s" refer to by index.
                var strings=new List<string>();var sharedEntry=archive.GetEntry("xl/sharedStrings.xml");if(sharedEntry!=null){var shared=LoadXml(sharedEntry,token);foreach(XmlNode item in shared.SelectNodes("//*[local-name()='si']")){strings.Add(item.InnerText);if(strings.Count>=10000)break;}}
                foreach(var entry in archive.Entries.Where(e=>System.Text.RegularExpressions.Regex.IsMatch(e.FullName,@"^xl/worksheets/sheet\d+\.xml$")).OrderBy(e=>e.FullName).Take(3)){
                    // Uses a cell's v child when present and maps shared-string indices that are
                    // in range; an index out of range stays as the raw number. At most 200 cells
                    // from each of 3 sheets are listed.
                    text.AppendLine(entry.Name);var sheet=LoadXml(entry,token);int cells=0;foreach(XmlNode cell in sheet.SelectNodes("//*[local-name()='c']")){token.ThrowIfCancellationRequested();string v=cell.InnerText;var raw=cell.SelectSingleNode("*[local-name()='v']");if(raw!=null)v=raw.InnerText;int ix;if(cell.Attributes["t"]!=null&&cell.Attributes["t"].Value=="s"&&int.TryParse(v,out ix)&&ix>=0&&ix<strings.Count)v=strings[ix];text.AppendLine((cell.Attributes["r"]==null?"Cell":cell.Attributes["r"].Value)+": "+v);if(++cells>=200||text.Length>16000)break;}if(text.Length>16000)break;
                }
            }
            // The excerpt is cut to 16000 characters, since the loops stop only after passing that
            // length.
            return text.Length==0?"No text was found in the supported preview parts.":text.ToString(0,Math.Min(16000,text.Length))+"\n[Text excerpt; formatting, images and calculated values are not verified]";
        }
    }
}
}
