/*
 * The https client of standalone cashiers and of the connect dialog, which accepts only the store
 * certificate whose SHA-256 equals the pin of the profile, the per-user folder of the saved
 * authorization, and the console host modes that Main hands on: prepare writes a standalone
 * cashier, serve relays a local profile to the store, and local-player opens the player window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelvoNex.Cashier {
internal sealed class Transport : IDisposable {
	public static string UserDirectory{get{ return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"WelvoNex","Cashier"); }}
	public void Dispose(){}
	/// <summary>
	/// An empty pin accepts any certificate, as the first pairing call must; otherwise the SHA-256 of
	/// the certificate's raw bytes has to equal the pin, checked on each request.
	/// </summary>
	public object Call(Uri address, string pin, string op, string token, string session, string management, object body){
		return StoreConnection.Post(address,op,token,session,management,body,(sender,certificate,chain,errors)=>pin=="" || (certificate!=null && Pin(certificate)==pin));
	}
	static string Pin(X509Certificate certificate){ using(SHA256 sha=SHA256.Create()) return Data.Hex(sha.ComputeHash(certificate.GetRawCertData())); }

	public static int Host(string mode, string arg){
		if(mode=="local-player") return Player(arg);
		Dictionary<string,object> profile=(Dictionary<string,object>)Data.Parse(File.ReadAllText(arg));
		using(StoreConnection connection=new StoreConnection(profile,false)){
			if(mode=="serve") return Serve(connection,profile);
			// The running program, then the profile, its length and the marker that Load looks for.
			byte[] json=Encoding.UTF8.GetBytes(Data.Serialize(profile)); string target=Path.ChangeExtension(Path.GetFullPath(arg),".exe");
			byte[] program=File.ReadAllBytes(Application.ExecutablePath);
			using(BinaryWriter writer=new BinaryWriter(File.Create(target))){ writer.Write(program); writer.Write(json); writer.Write(json.Length); writer.Write(Encoding.ASCII.GetBytes("GPCASH01")); }
			Console.WriteLine(target); return 0;
		}
	}

	/// <summary>
	/// Relays plain HTTP requests on the profile's loopback endpoint to the connected store, so
	/// that local profiles with the same token work on a paired PC. Runs until stopped.
	/// </summary>
	static int Serve(StoreConnection connection, Dictionary<string,object> profile){
		connection.Connect();
		Uri store=new Uri("https://"+connection.Address+"/"); string token=Data.Str(profile,"token"), pin=Data.Str(profile,"pin");
		using(Transport transport=new Transport()) using(HttpListener listener=new HttpListener()){
			listener.Prefixes.Add("http://127.0.0.1:"+new Uri(Data.Str(profile,"endpoint")).Port+"/"); listener.Start();
			Console.WriteLine("已连接 "+connection.Address+"，本机收银服务 "+listener.Prefixes.First());
			while(true){
				HttpListenerContext context=listener.GetContext(); HttpListenerRequest request=context.Request; object reply; int status=200;
				string path=request.Url.AbsolutePath;
				if(request.HttpMethod!="POST" || !path.StartsWith("/api/")){ status=404; reply=new{error="未知的请求。"}; }
				else if(request.Headers["Authorization"]!="Bearer "+token){ status=401; reply=new{error="收银台凭据无效，请重新连接。"}; }
				else try{
					string text; using(StreamReader reader=new StreamReader(request.InputStream,Encoding.UTF8)) text=reader.ReadToEnd();
					reply=transport.Call(store,pin,path.Substring(5),token,request.Headers["X-Cashier-Session"]??"",request.Headers["X-Management-Session"]??"",Data.Parse(text));
				}catch(Exception exception){ status=502; reply=new{error=exception.Message}; }
				byte[] bytes=Encoding.UTF8.GetBytes(Data.Serialize(reply));
				context.Response.StatusCode=status; context.Response.ContentType="application/json; charset=utf-8"; context.Response.ContentLength64=bytes.Length;
				context.Response.OutputStream.Write(bytes,0,bytes.Length); context.Response.Close();
			}
		}
	}

	static int Player(string file){
		using(StoreConnection connection=StoreConnection.Load(file)){
			connection.Connect();
			Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new IdeaCenter((op,data)=>Task.Run(()=>Data.Serialize(connection.Call(op,data))),false,SignIn));
			return 0;
		}
	}

	/// <summary>
	/// Stand-in for the WeChat sign-in, a service that is not rebuilt here: the player confirms
	/// having scanned the store's code, and the store decides whether a player is then bound.
	/// </summary>
	static bool SignIn(Form owner){
		return MessageBox.Show(owner,"请用手机微信扫描门店提供的二维码，完成登录后点击“确定”。","微信登录",MessageBoxButtons.OKCancel,MessageBoxIcon.Information)==DialogResult.OK;
	}
}
}
