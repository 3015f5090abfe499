/*
 * Loads a store profile, either from a local JSON file or from a JSON block appended to the
 * running executable, checks it, and wraps it in a StoreConnection that picks a reachable server
 * address and sends JSON operations to it. Main chooses between one of three hosting modes, a
 * check mode that only tries to connect and reports through the exit code, and the windowed desk.
 * The desk falls back to a connect dialog when no profile is appended. Connect must succeed before
 * Call, because Connect sets the endpoint that Call uses. Data holds the tolerant lookup and JSON
 * helpers that StoreConnection relies on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WelvoNex.Cashier {
/// <summary>
/// Lookups never throw on missing keys: Str gives "" for a null row or absent key, Num gives 0 when
/// the text is not a whole number, Object gives null unless the value is itself a dictionary, and
/// Rows drops non-dictionary elements and yields nothing when the value is not an array.
/// </summary>
internal static class Data {
	public static string Str(this Dictionary<string,object> row, string key){ object v; return row==null||!row.TryGetValue(key,out v)?"":Convert.ToString(v); }
	public static long Num(this Dictionary<string,object> row, string key){ long n; return long.TryParse(Str(row,key),out n)?n:0; }
	public static Dictionary<string,object> Object(this Dictionary<string,object> row, string key){ object v; return row==null||!row.TryGetValue(key,out v)?null:v as Dictionary<string,object>; }
	public static IEnumerable<Dictionary<string,object>> Rows(object value){ return (value as object[]??new object[0]).OfType<Dictionary<string,object>>(); }
	/// <summary>
	/// Lowercase with separators removed, so bytes 0x0A,0xFF become "0aff".
	/// </summary>
	public static string Hex(byte[] bytes){ return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant(); }
	public static string Serialize(object value){ return new JavaScriptSerializer().Serialize(value); }
	/// <summary>
	/// Accepts up to 16 MiB of JSON text.
	/// </summary>
	public static object Parse(string json){ return new JavaScriptSerializer{MaxJsonLength=16777216}.DeserializeObject(json); }
}

internal class StoreConnection : IDisposable {
	/// <summary>
	/// The session is made once per connection object and sent with every request.
	/// </summary>
	readonly Dictionary<string,object> profile; readonly bool local; readonly string session; Uri endpoint; readonly Transport transport=new Transport();
	public string Management="", OverrideHost="";
	public StoreConnection(Dictionary<string,object> config, bool localProfile){
		// 24 random bytes give a 48-character hex session.
		profile=config; local=localProfile; byte[] raw=new byte[24];
		using(RandomNumberGenerator generator=RandomNumberGenerator.Create()) generator.GetBytes(raw);
		session=Data.Hex(raw);
		if(Data.Str(profile,"token").Length<32 || Data.Str(profile,"store")=="") throw new InvalidDataException("收银台缺少本店凭据，请重新连接。");
		// Appended profiles also need a 64-character pin and a port from 1 to 65535; local
		// profiles skip this because their address comes from the endpoint entry.
		if(!local && (Data.Str(profile,"pin").Length!=64 || Data.Num(profile,"port")<1 || Data.Num(profile,"port")>65535)) throw new InvalidDataException("收银台缺少门店连接信息。");
	}
	public void Dispose(){ transport.Dispose(); }
	public string Address{get{ return endpoint==null?"":endpoint.Authority; }}
	public int Number{get{ return (int)Data.Num(profile,"number"); }}
	public bool Local{get{ return local; }}
	public static StoreConnection Load(string localFile){
		if(localFile!=null) return new StoreConnection((Dictionary<string,object>)Data.Parse(File.ReadAllText(localFile)),true);
		// The trailer is the last 12 bytes: a little-endian Int32 payload length, then an 8-byte
		// ASCII marker. Without the marker there is no appended profile, and null is returned.
		using(FileStream file=File.OpenRead(Application.ExecutablePath)) using(BinaryReader reader=new BinaryReader(file)){
			file.Seek(-12,SeekOrigin.End); int length=reader.ReadInt32();
			if(Encoding.ASCII.GetString(reader.ReadBytes(8))!="GPCASH01") return null;
			if(length<1 || length>65536 || length>file.Length-12) throw new InvalidDataException("收银台连接信息已损坏，请使用独立收银台重新连接。");
			// The payload sits directly before the trailer, so a length of 300 means reading from
			// 312 bytes before the end.
			file.Seek(-12-length,SeekOrigin.End);
			return new StoreConnection((Dictionary<string,object>)Data.Parse(Encoding.UTF8.GetString(reader.ReadBytes(length))),false);
		}
	}
	public Dictionary<string,object> Connect(){
		endpoint=null; Exception last=null;
		// A WebException without a response means the host was unreachable, so the next address is
		// tried. One carrying a response, or a store mismatch, ends the search at once.
		foreach(Uri address in Addresses()){
			try{
				Dictionary<string,object> response=(Dictionary<string,object>)Send(address,"desk",new Dictionary<string,object>());
				if(Data.Str(response.Object("shop"),"store")!=Data.Str(profile,"store")) throw new InvalidDataException("门店身份不匹配，请核对服务端 IP。");
				endpoint=address; return response;
			}catch(WebException exception){ if(exception.Response!=null) throw; last=exception; }
		}
		// Reached when the address list is empty or no address answered; the last network error
		// becomes the inner exception.
		throw new IOException("连接门店失败。请核对服务状态、服务器地址和防火墙 TCP 端口 "+Data.Str(profile,"port")+"。",last);
	}
	public object Call(string op, object body){ if(endpoint==null) throw new IOException("请先连接门店。"); return Send(endpoint,op,body); }
	/// <summary>
	/// Appended profiles go through Transport; local ones use a plain HTTP POST to /api/op.
	/// </summary>
	object Send(Uri address, string op, object body){
		if(!local) return transport.Call(address,Data.Str(profile,"pin"),op,Data.Str(profile,"token"),session,Management,body);
		return Post(address,op,Data.Str(profile,"token"),session,Management,body,null);
	}
	/// <summary>
	/// Shared by the local branch and Transport; check, when given, decides on the server certificate.
	/// </summary>
	internal static object Post(Uri address, string op, string token, string session, string management, object body, RemoteCertificateValidationCallback check){
		HttpWebRequest request=(HttpWebRequest)WebRequest.Create(new Uri(address,"/api/"+op)); request.ServerCertificateValidationCallback=check;
		request.Proxy=null; request.Method="POST"; request.ContentType="application/json; charset=utf-8"; request.AllowAutoRedirect=false;
		// Connect timeout is 4.5 s and stream timeout 10 s; no proxy and no redirects are used.
		request.KeepAlive=false; request.Timeout=4500; request.ReadWriteTimeout=10000;
		request.Headers["Authorization"]="Bearer "+token;
		request.Headers["X-Cashier-Session"]=session;
		if(management!="") request.Headers["X-Management-Session"]=management;
		byte[] bytes=Encoding.UTF8.GetBytes(Data.Serialize(body));
		request.ContentLength=bytes.Length; using(Stream stream=request.GetRequestStream()) stream.Write(bytes,0,bytes.Length);
		try{ using(HttpWebResponse response=(HttpWebResponse)request.GetResponse()) using(StreamReader reader=new StreamReader(response.GetResponseStream())) return Data.Parse(reader.ReadToEnd()); }
		catch(WebException exception){
			if(exception.Response==null) throw;
			using(WebResponse response=exception.Response) using(StreamReader reader=new StreamReader(response.GetResponseStream())){
				// A JSON error body is reduced to its error field. Text that fails to parse stays
				// as it is, and empty text gets a generic message.
				string text=reader.ReadToEnd(); try{ text=Data.Str((Dictionary<string,object>)Data.Parse(text),"error"); }catch(ArgumentException){}
				throw new IOException(text==""?"门店服务拒绝了请求。":text,exception);
			}
		}
	}
	IEnumerable<Uri> Addresses(){
		// Local mode allows only one plain-http address on 127.0.0.1.
		if(local){ Uri address=new Uri(Data.Str(profile,"endpoint")); if(address.Scheme!="http" || address.Host!="127.0.0.1") throw new InvalidDataException("本机收银配置无效。"); yield return address; yield break; }
		// OverrideHost replaces the stored host list. Duplicates are dropped ignoring case, and
		// names Uri cannot classify are skipped. Each remaining host gets an https address on the
		// profile port.
		foreach(string host in (OverrideHost!=""? new[]{OverrideHost} : ((object[])profile["hosts"]).Select(Convert.ToString)).Distinct(StringComparer.OrdinalIgnoreCase))
		 if(Uri.CheckHostName(host)!=UriHostNameType.Unknown) yield return new UriBuilder("https",host,(int)Data.Num(profile,"port")).Uri;
	}
}

internal static class Program {
	[STAThread] static int Main(string[] args){
		// Host modes need exactly two arguments; the flag minus its leading dashes goes to
		// Transport.Host with the second argument.
		bool check=args.Contains("--check"), host=args.Length==2 && (args[0]=="--serve" || args[0]=="--prepare" || args[0]=="--local-player");
		try{
			if(host) return Transport.Host(args[0].Substring(2),args[1]);
			int local=Array.IndexOf(args,"--local"); StoreConnection connection=StoreConnection.Load(local<0?null:args[local+1]);
			// Exits 1 when the executable has no appended profile or connecting fails, and 0
			// otherwise.
			if(check){ if(connection==null) return 1; using(connection) connection.Connect(); return 0; }
			Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
			// Cancelling the connect dialog exits with 0.
			if(connection==null){ using(ConnectWindow form=new ConnectWindow()){ if(form.ShowDialog()!=DialogResult.OK) return 0; connection=form.Connection; } }
			using(connection) Application.Run(new Desk(connection));
			return 0;
		}catch(Exception exception){
			// Console modes write the full exception to standard error as UTF-8 without a byte
			// order mark, while the desk shows only the message. Both return 1.
			if(check || host){ using(StreamWriter output=new StreamWriter(Console.OpenStandardError(),new UTF8Encoding(false))) output.WriteLine(exception.ToString()); }
			else MessageBox.Show(exception.Message,"旺一旺 · 收银台",MessageBoxButtons.OK,MessageBoxIcon.Exclamation); return 1;
		}
	}
}
}
