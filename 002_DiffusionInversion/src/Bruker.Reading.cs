/*
 * Reads Bruker NMR experiment directories into in-memory arrays: raw FID/SER records as complex
 * rows, and processed 1D or 2D spectra with a ppm axis. Both readers first resolve the experiment
 * root, then load its JCAMP parameter files and derive byte order, word size and dimensions from
 * them before decoding the binary files. Every size disagreement throws InvalidDataException. The
 * only exception is a shorter raw acquisition when partial data is allowed, which becomes a
 * warning instead.
 */
namespace DiffusionInversion;
using System.Buffers.Binary; using System.Globalization; using System.Numerics;

public static class Bruker{
 /// <summary>
 /// Accepts the experiment directory, a file inside it, or a pdata/&lt;procno&gt; directory. For
 /// the last case it walks up to the directory holding acqus; anything else throws.
 /// </summary>
 public static string ExperimentPath(string path){path=Path.GetFullPath(path);if(File.Exists(path))path=Path.GetDirectoryName(path)!;if(File.Exists(Path.Combine(path,"acqus")))return path;var d=Directory.GetParent(path);if(d?.Name=="pdata"&&File.Exists(Path.Combine(d.Parent!.FullName,"acqus")))return d.Parent.FullName;throw new InvalidDataException("No acqus at "+path);}
 /// <summary>
 /// BYTORD 1 means big-endian and 0 means little-endian; DTYP 0 gives 4-byte integers and 2 gives
 /// 8-byte doubles. Any other code is rejected rather than defaulted.
 /// </summary>
 static (bool big,int size)Format(Jcamp p,bool processed=false){double o=p.Number(processed?"BYTORDP":"BYTORDA"),t=p.Number(processed?"DTYPP":"DTYPA");if((o!=0&&o!=1)||(t!=0&&t!=2))throw new InvalidDataException("Explicit supported byte order and DTYPA/DTYPP required");return(o==1,t==0?4:8);}
 /// <summary>
 /// Rejects NaN, infinity, zero, negatives, fractions and values beyond int range before the cast.
 /// </summary>
 static int PositiveInt(double x,string name){if(!double.IsFinite(x)||x<=0||x!=Math.Floor(x)||x>int.MaxValue)throw new InvalidDataException("Invalid "+name);return(int)x;}
 /// <summary>
 /// 4-byte words are signed Int32 widened to double, and 8-byte words are reinterpreted as IEEE
 /// doubles. A trailing partial word or any non-finite value throws.
 /// </summary>
 static double[]Binary(string path,bool big,int size){var b=File.ReadAllBytes(path);if(b.Length%size!=0)throw new InvalidDataException("Partial binary scalar");var v=new double[b.Length/size];for(int i=0;i<v.Length;i++){var s=b.AsSpan(i*size,size);v[i]=size==4?(big?BinaryPrimitives.ReadInt32BigEndian(s):BinaryPrimitives.ReadInt32LittleEndian(s)):BitConverter.Int64BitsToDouble(big?BinaryPrimitives.ReadInt64BigEndian(s):BinaryPrimitives.ReadInt64LittleEndian(s));if(!double.IsFinite(v[i]))throw new InvalidDataException("Nonfinite binary data");}return v;}
 /// <summary>
 /// Records are padded to a multiple of blockBytes; with TD=1000 and 4-byte words, 4000 bytes round
 /// up to a 4096-byte stride. An unpadded fid of exactly TD*size bytes keeps its own length, and it
 /// must hold one record. The expected count comes from expectedRecords or acqu2s TD, and only a
 /// shortfall can be downgraded to a warning. AQ_MOD 1 and 3 interleave real and imaginary words,
 /// which halves the points per row.
 /// </summary>
 public static BrukerRaw ReadRaw(string path,int blockBytes=1024,int? expectedRecords=null,bool allowPartial=false){string root=ExperimentPath(path);var p=Jcamp.Read(Path.Combine(root,"acqus"),true);if(File.Exists(Path.Combine(root,"acqu3s")))throw new InvalidDataException("3D/4D requires explicit adapter");var a2=File.Exists(Path.Combine(root,"acqu2s"))?Jcamp.Read(Path.Combine(root,"acqu2s"),true):null; string[] files=new[]{"fid","ser"}.Where(f=>File.Exists(Path.Combine(root,f))).ToArray();if(files.Length!=1)throw new InvalidDataException("Expected one fid or ser");var(big,size)=Format(p);int td=PositiveInt(p.Number("TD"),"TD");double mode=p.Number("AQ_MOD");if(mode!=0&&mode!=1&&mode!=2&&mode!=3)throw new InvalidDataException("AQ_mod unsupported");bool complex=mode==1||mode==3;if(complex&&td%2!=0)throw new InvalidDataException("Odd complex TD");if(blockBytes<=0||blockBytes%size!=0)throw new InvalidDataException("Invalid block size");long length=new FileInfo(Path.Combine(root,files[0])).Length;int stride=checked((int)(Math.Ceiling((double)td*size/blockBytes)*blockBytes));if(files[0]=="fid"&&length==(long)td*size)stride=td*size;if(length%stride!=0)throw new InvalidDataException("Truncated or unsupported row stride");int m=checked((int)(length/stride));if(m==0||(files[0]=="fid"&&m!=1))throw new InvalidDataException("Invalid raw record count");int? nd=expectedRecords??(files[0]=="ser"&&a2!=null?PositiveInt(a2.Number("TD"),"acqu2s.TD"):(int?)null);var warn=new List<string>();if(nd.HasValue&&m!=nd.Value){if(allowPartial&&m<nd.Value)warn.Add($"PARTIAL_ACQUISITION: {m}/{nd}");else throw new InvalidDataException($"Records {m} disagree with declared {nd}");}if(p.Number("FNTYPE")==2)warn.Add("NUS: acquisition rows preserved");if(a2!=null&&a2.Number("FNMODE",1)!=0&&a2.Number("FNMODE",1)!=1)warn.Add("INDIRECT_QUADRATURE: acquisition records, not independent gradient curves");double[] raw=Binary(Path.Combine(root,files[0]),big,size);int n=complex?td/2:td;var z=new Complex[m,n];int scale=stride/size;for(int r=0;r<m;r++)for(int i=0;i<n;i++)z[r,i]=complex?new(raw[r*scale+2*i],raw[r*scale+2*i+1]):new(raw[r*scale+i],0);return new BrukerRaw(z,p,a2,root,stride,warn.ToArray());}
 /// <summary>
 /// 2D data is stored in tiles of t1 rows by XDIM columns, n2 tiles across. With SI=8, XDIM=4 and
 /// t1=2, point (3,5) lies in tile 3 at raw index 29. 1D data may carry padding up to a 1024-byte
 /// boundary. Values are scaled by 2^NC_PROC, and ppm runs down from OFFSET in steps of SW_P/SF/SI.
 /// </summary>
 public static BrukerSpectrum ReadProcessed(string path,int procno=1,string? component=null){string root=ExperimentPath(path),pd=Path.Combine(root,"pdata",procno.ToString());var pr=Jcamp.Read(Path.Combine(pd,"procs"),true);var acq=Jcamp.Read(Path.Combine(root,"acqus"),true);var(big,size)=Format(pr,true);int si=PositiveInt(pr.Number("SI"),"SI");double[,]v;if(File.Exists(Path.Combine(pd,"proc2s"))){var p2=Jcamp.Read(Path.Combine(pd,"proc2s"),true);int f1=PositiveInt(p2.Number("SI"),"SI F1"),f2=PositiveInt(pr.Number("XDIM",si),"XDIM F2"),t1=PositiveInt(p2.Number("XDIM",f1),"XDIM F1");string c=component??"2rr"; if(!new[]{"2rr","2ri","2ir","2ii"}.Contains(c))throw new InvalidDataException("Invalid 2D component");var raw=Binary(Path.Combine(pd,c),big,size);int n1=(f1+t1-1)/t1,n2=(si+f2-1)/f2; if(raw.Length!=n1*n2*t1*f2)throw new InvalidDataException("Processed tile size mismatch");v=new double[f1,si];for(int i=0;i<f1;i++)for(int j=0;j<si;j++)v[i,j]=raw[(((i/t1)*n2+j/f2)*t1+i%t1)*f2+j%f2];}else{string c=component??"1r";if(c!="1r"&&c!="1i")throw new InvalidDataException("Invalid 1D component");var raw=Binary(Path.Combine(pd,c),big,size);if(raw.Length<si||raw.Length>(int)Math.Ceiling((double)si*size/1024)*1024/size)throw new InvalidDataException("Processed size mismatch");v=new double[1,si];for(int i=0;i<si;i++)v[0,i]=raw[i];}double nc=pr.Number("NC_PROC",0),swp=pr.Number("SW_P"),sf=pr.Number("SF"),off=pr.Number("OFFSET");if(!double.IsFinite(nc)||nc<-1022||nc>1023||!(swp>0)||!(sf>0)||!double.IsFinite(off))throw new InvalidDataException("Invalid processing scale/axis");double s=Math.Pow(2,nc);for(int a=0;a<v.GetLength(0);a++)for(int i=0;i<si;i++)v[a,i]*=s;double[]ppm=Enumerable.Range(0,si).Select(i=>off-i*swp/sf/si).ToArray();return new BrukerSpectrum(v,ppm,acq,pr,root);}
 /// <summary>
 /// Forwards unchanged to AcquisitionDiscovery.Inspect, so parameter handling lives there.
 /// </summary>
 public static BrukerExperiment Inspect(string path,int? gradientIndex=null,int? diffusionDelayIndex=null,int? gradientPulseIndex=null,double? gradientDurationFactor=null)=>AcquisitionDiscovery.Inspect(path,gradientIndex,diffusionDelayIndex,gradientPulseIndex,gradientDurationFactor);
 /// <summary>
 /// Forwards unchanged to AcquisitionDiscovery.Discover, including the temperature tolerance and
 /// recursion depth limits.
 /// </summary>
 public static Discovery Discover(string root,int? gradientIndex=null,double temperatureToleranceK=.5,bool recursive=false,int maxDepth=3,int? diffusionDelayIndex=null,int? gradientPulseIndex=null,double? gradientDurationFactor=null)=>AcquisitionDiscovery.Discover(root,gradientIndex,temperatureToleranceK,recursive,maxDepth,diffusionDelayIndex,gradientPulseIndex,gradientDurationFactor);
}
