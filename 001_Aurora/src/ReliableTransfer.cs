/*
 * Downloads signed patch content over HTTP into local files. DownloadAll groups the changed files
 * by hash and downloads each hash once, at most Connections at a time. It reuses finished or
 * partial files it already has, checks each result against its SHA-256, and moves the file to its
 * final path. Download handles one request with up to Attempts tries. It resumes content from the
 * current file length, retries transient network and server errors after a growing delay, and
 * sends byte counts to a progress callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Aurora {
    public static class ReliableTransfer {
        public const int Connections=4,Attempts=4;
        static readonly object logLock=new object();
        /// <summary>
        /// A response with status 408, 429 or any 5xx counts as transient. With no response, only
        /// timeouts and connection, send, receive or keep-alive failures count.
        /// </summary>
        static bool Transient(WebException e){HttpWebResponse r=e.Response as HttpWebResponse;if(r!=null){int c=(int)r.StatusCode;return c==408||c==429||c>=500;}return e.Status==WebExceptionStatus.Timeout||e.Status==WebExceptionStatus.ConnectFailure||e.Status==WebExceptionStatus.ConnectionClosed||e.Status==WebExceptionStatus.ReceiveFailure||e.Status==WebExceptionStatus.SendFailure||e.Status==WebExceptionStatus.KeepAliveFailure;}
        public static void Download(Uri feed,string path,Stream output,long maximum,CancellationToken token,Action<int> progress,Action retry,Action<Exception,long,int> trace=null){
            // Only content paths written to a FileStream resume. Any other output is cleared and
            // refilled from byte zero on each attempt.
            bool resume=path.StartsWith("content/",StringComparison.Ordinal)&&output is FileStream;
            // Bytes already on disk are reported first, so progress starts at the resumed
            // position.
            if(resume&&output.Length>0&&progress!=null)Add(progress,output.Length);
            for(int attempt=0;attempt<Attempts;attempt++){
                token.ThrowIfCancellationRequested();long offset=resume?output.Length:0;
                if(!resume){output.Position=0;output.SetLength(0);}else output.Position=offset;
                try{
                    HttpWebRequest r=(HttpWebRequest)WebRequest.Create(new Uri(feed,path));
                    r.Timeout=15000;r.ReadWriteTimeout=20000;r.AllowAutoRedirect=false;r.UserAgent="AURORA-Transfer/1.2";r.Proxy=null;
                    r.ServicePoint.ConnectionLimit=Connections;
                    r.KeepAlive=true;
                    // Substring(8) removes "content/" and leaves the hash, which is sent as the
                    // If-Range validator. If it doesn't match, the server is expected to send the
                    // full body with 200.
                    if(offset>0){r.AddRange(offset);r.Headers[HttpRequestHeader.IfRange]="\""+path.Substring(8)+"\"";}
                    if(!resume){r.CachePolicy=new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);r.Headers[HttpRequestHeader.CacheControl]="no-cache, no-store";}
                    // Cancelling aborts the request so a blocked read fails. The catch block then
                    // turns that failure into OperationCanceledException.
                    using(var reg=token.Register(()=>r.Abort()))
                    using(var response=(HttpWebResponse)r.GetResponse())
                    using(var input=response.GetResponseStream()){
                        if(response.StatusCode==HttpStatusCode.PartialContent){
                            var m=System.Text.RegularExpressions.Regex.Match(response.Headers["Content-Range"]??"","^bytes (\\d+)-(\\d+)/(\\d+)$");long start,end,total;
                            // A partial reply must cover exactly the rest of the file. With
                            // maximum=1000 and offset=400, only "bytes 400-999/1000" passes.
                            if(!resume||offset==0||!m.Success||!long.TryParse(m.Groups[1].Value,out start)||!long.TryParse(m.Groups[2].Value,out end)||!long.TryParse(m.Groups[3].Value,out total)||start!=offset||total!=maximum||end!=maximum-1)throw new InvalidDataException("Invalid patch range response");
                        }else if(response.StatusCode==HttpStatusCode.OK){
                            // The server sent the whole file instead of a range. Local bytes are
                            // dropped and their earlier progress is taken back.
                            if(offset>0){output.Position=0;output.SetLength(0);if(progress!=null)Add(progress,-offset);offset=0;}
                        }else throw new InvalidDataException("Invalid patch HTTP status");
                        // An unknown length (-1) passes here. The read loop below still enforces
                        // the limit.
                        if(response.ContentLength>maximum-offset)throw new InvalidDataException("Patch exceeds declared size");
                        long read=0;var buffer=new byte[131072];int n;
                        while((n=input.Read(buffer,0,buffer.Length))>0){
                            token.ThrowIfCancellationRequested();read+=n;
                            if(offset+read>maximum)throw new InvalidDataException("Patch exceeds declared size");
                            output.Write(buffer,0,n);if(progress!=null)progress(n);
                        }
                        // A short body becomes a ConnectionClosed WebException, which Transient
                        // treats as retryable.
                        if(response.ContentLength>=0&&read!=response.ContentLength)throw new WebException("Connection closed before file completed",WebExceptionStatus.ConnectionClosed);
                        output.Flush();return;
                    }
                }catch(Exception e){
                    // Flushing keeps received bytes on disk, so the next attempt resumes from
                    // output.Length.
                    output.Flush();
                    if(token.IsCancellationRequested)throw new OperationCanceledException(token);
                    // Range, status, size and hash errors are never retried. Socket-caused IO
                    // errors and transient web errors are retried.
                    bool again=(e is WebException&&Transient((WebException)e))||(e is IOException&&!(e is InvalidDataException)&&e.InnerException is SocketException);
                    if(trace!=null)trace(e,output.Length,attempt+1);
                    WebException failed=e as WebException;if(failed!=null&&failed.Response!=null)failed.Response.Close();
                    if(!again||attempt+1==Attempts)throw;
                    if(retry!=null)retry();
                    // The wait doubles each time: 500, 1000, then 2000 ms. If cancellation ends a
                    // wait early, it throws instead of retrying.
                    if(token.WaitHandle.WaitOne(500*(1<<attempt)))throw new OperationCanceledException(token);
                }
            }
        }
        /// <summary>
        /// Splits a long into int-sized calls. For example, 5,000,000,000 is reported as
        /// int.MaxValue, then int.MaxValue, then the remaining 705,032,706.
        /// </summary>
        static void Add(Action<int> progress,long amount){while(amount!=0){int n=(int)Math.Max(int.MinValue,Math.Min(int.MaxValue,amount));progress(n);amount-=n;}}
        /// <summary>
        /// Logging errors are swallowed so they can't break a download. The log is renamed with a
        /// tick suffix once it passes 1 MiB.
        /// </summary>
        static void Trace(string root,string hash,Exception error,long offset,int attempt){try{lock(logLock){string p=PatchEngine.SafePath(root,".aurora/download-network.log",true);Directory.CreateDirectory(Path.GetDirectoryName(p));if(File.Exists(p)&&new FileInfo(p).Length>1048576)File.Move(p,p+"."+DateTime.UtcNow.Ticks);var w=error as WebException;File.AppendAllText(p,DateTimeOffset.UtcNow.ToString("O")+" content="+hash+" offset="+offset+" attempt="+attempt+" error="+error.GetType().Name+" status="+(w==null?"":w.Status.ToString())+" message="+error.Message+Environment.NewLine);}}catch{}}
        public static void DownloadAll(string root,IEnumerable<PatchFile> changed,CancellationToken token,Uri feed,Action<string,long,long,bool> report){
            // Files that share a hash are downloaded once. Their declared sizes must agree, or the
            // whole set is rejected before any transfer starts.
            var missing=changed.GroupBy(f=>f.sha256).ToArray();foreach(var group in missing)if(group.Any(f=>f.size!=group.First().size))throw new InvalidDataException("Inconsistent signed content sizes");
            var files=missing.Select(g=>g.First()).ToArray();long total=files.Sum(f=>f.size),done=0;report("download-phase",0,total,true);
            Action retryReport=null;
            using(var linked=CancellationTokenSource.CreateLinkedTokenSource(token)){Exception failure=null;object gate=new object();
            try{
                Parallel.ForEach(files,new ParallelOptions{MaxDegreeOfParallelism=Connections,CancellationToken=linked.Token},f=>{
                    try{
                        linked.Token.ThrowIfCancellationRequested();string final=PatchEngine.SafePath(root,".aurora/downloads/"+f.sha256,true),part=final+".part";Directory.CreateDirectory(Path.GetDirectoryName(final));
                        if(File.Exists(final)&&new FileInfo(final).Length==f.size&&PatchEngine.Hash(final)==f.sha256){report("ใช้ไฟล์ที่ดาวน์โหลดแล้ว "+f.path,Interlocked.Add(ref done,f.size),total,true);return;}
                        // A part file that is full size and hashes correctly is promoted to the
                        // final path. An oversized or bad one is deleted.
                        if(File.Exists(part)&&new FileInfo(part).Length>=f.size){if(new FileInfo(part).Length==f.size&&PatchEngine.Hash(part)==f.sha256){if(File.Exists(final))File.Delete(final);File.Move(part,final);report("ใช้ไฟล์ที่ดาวน์โหลดแล้ว "+f.path,Interlocked.Add(ref done,f.size),total,true);return;}File.Delete(part);}
                        // Two passes: a hash mismatch deletes the part file, takes back its
                        // progress and downloads again. A second mismatch throws.
                        for(int pass=0;pass<2;pass++){
                            using(var output=new FileStream(part,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
                                Download(feed,"content/"+f.sha256,output,f.size,linked.Token,
                                    n=>report("ดาวน์โหลด "+f.path,Interlocked.Add(ref done,n),total,true),
                                    retryReport??(retryReport=()=>report("retry:content",Interlocked.Read(ref done),total,true)),
                                    (e,offset,attempt)=>Trace(root,f.sha256,e,offset,attempt));
                            if(new FileInfo(part).Length==f.size&&PatchEngine.Hash(part)==f.sha256){if(File.Exists(final))File.Delete(final);File.Move(part,final);break;}
                            long discarded=new FileInfo(part).Length;File.Delete(part);
                            report("retry:integrity",Interlocked.Add(ref done,-discarded),total,true);
                            if(pass==1)throw new InvalidDataException("Patch SHA256 mismatch: "+f.path);
                        }
                    }catch(Exception e){lock(gate){if(failure==null&&!(e is OperationCanceledException))failure=e;}linked.Cancel();throw;}});
            }catch{token.ThrowIfCancellationRequested();if(failure!=null)throw failure;throw;}}
        }
    }
}
