/*
 * Registers a new SMB scan destination in a multifunction printer's built-in web address book by
 * driving a headless Edge instance over its remote-debugging WebSocket. KyoceraAddressBook
 * validates the inputs. Register then opens the device page, walks its menu, checks every list
 * page to confirm the name is absent, fills the new-entry form, submits once, and re-reads the
 * list and the saved entry to confirm them. Each page step is a JavaScript snippet that Script
 * wraps with an origin check and the shared Dom helpers, evaluated through IKyoceraBrowser; Wait
 * re-evaluates a snippet until it returns a non-empty string. KyoceraBrowser owns the browser
 * process, its temporary profile and the socket, and must be opened before Evaluate and disposed
 * afterwards.
 */
using System;
using System.Collections.Generic;

namespace PrinterSetup {
    internal static class KyoceraAddressBook {
        /// <summary>
        /// Helpers prepended to every script. walk collects the top document plus each visible
        /// same-origin frame, skipping frames whose access throws. find returns the first visible
        /// match across those documents. put throws on a missing, hidden or disabled field, sets
        /// the value through the native setter, then fires input, change and keyup so the page's
        /// data bindings notice it. link returns the second anchor of the list row whose text
        /// equals the given name.
        /// </summary>
        private const string Dom = @"
var docs=[];function walk(d){if(!d||docs.indexOf(d)>=0)return;docs.push(d);Array.from(d.querySelectorAll('frame,iframe')).forEach(function(f){try{if(f.getClientRects().length&&f.contentWindow.location.origin===location.origin)walk(f.contentDocument);}catch(e){}});}walk(document);
function find(s){for(var i=0;i<docs.length;i++){var es=docs[i].querySelectorAll(s);for(var j=0;j<es.length;j++){if(visible(es[j]))return es[j];}}return null;}
function visible(e){return e&&e.getClientRects().length>0;}
function put(e,v){if(!e||!visible(e)||e.disabled)throw Error('Missing input');e.focus();e.click();var w=e.ownerDocument.defaultView;Object.getOwnPropertyDescriptor(w.HTMLInputElement.prototype,'value').set.call(e,v);e.dispatchEvent(new w.Event('input',{bubbles:true}));e.dispatchEvent(new w.Event('change',{bubbles:true}));e.dispatchEvent(new w.KeyboardEvent('keyup',{key:'End',code:'End',keyCode:35,which:35,bubbles:true}));e.blur();}
function link(t){for(var i=0;i<docs.length;i++){var rows=docs[i].querySelectorAll('input[id^=cusdoc]');for(var j=0;j<rows.length;j++){var a=rows[j].closest('tr').querySelectorAll('a');if(a.length>=2&&visible(a[1])&&a[1].textContent.trim()===t)return a[1];}}return null;}
";
        /// <summary>
        /// Fills meta for the visible list page, or returns '' while the page is not ready, when
        /// arg3 is non-empty, or when the row names disagree with the footer range. For example,
        /// footer text "11 - 20 / 25" gives First 11, Last 20, Total 25, so exactly ten non-null
        /// names are required. The page number comes from the bold anchor text, otherwise from
        /// arg1, defaulting to 1. There is no success return here; callers append one.
        /// </summary>
        private const string ReadPage =
"var e=find('img[data-bind=\"click: AddrxAdd\"]');if(!e)return '';var d=e.ownerDocument;\n" +
"if((new URL(d.URL).searchParams.get('arg3')||'')!=='')return '';\n" +
"var footer=Array.from(d.querySelectorAll('[data-bind]')).find(function(x){return (x.getAttribute('data-bind')||'').indexOf('html: addressText')>=0;});\n" +
"if(!footer)return '';var range=footer.textContent.replace(/\\u00a0/g,' ').match(/(\\d+)\\s*-\\s*(\\d+)\\s*\\/\\s*(\\d+)/);if(!range)return '';\n" +
"var b=d.querySelector('#anchor b');var p=b?Number(b.textContent.trim()):Number(new URL(d.URL).searchParams.get('arg1')||'1');\n" +
"var names=Array.from(d.querySelectorAll('input[id^=cusdoc]')).map(function(x){var links=x.closest('tr').querySelectorAll('a');return links.length>=2?links[1].textContent.trim():null;});\n" +
"var meta={Page:p,First:Number(range[1]),Last:Number(range[2]),Total:Number(range[3]),Names:names};\n" +
"if(names.some(function(n){return n===null;})||names.length!==(meta.Total===0?0:meta.Last-meta.First+1))return '';\n";
        /// <summary>
        /// Whole-word, case-insensitive match for M6630 with an optional cidn suffix; null is
        /// treated as empty.
        /// </summary>
        public static bool IsSupported(string model) {
            return System.Text.RegularExpressions.Regex.IsMatch(model ?? "", @"\bM6630(?:cidn)?\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// Builds an ASCII display name by romanizing Hangul syllables and keeping runs of ASCII
        /// letters, digits, '_', '-' and '.'; other characters only split runs and are dropped.
        /// </summary>
        public static string EnglishName(string name) {
            // Tables follow Unicode syllable order: 19 initials, 21 vowels and 28 finals (the
            // first final is empty).
            string[] first = new string[] {"g","kk","n","d","tt","r","m","b","pp","s","ss","","j","jj","ch","k","t","p","h"};
            string[] vowel = new string[] {"a","ae","ya","yae","eo","e","yeo","ye","o","wa","wae","oe","yo","u","wo","we","wi","yu","eu","ui","i"};
            string[] final = new string[] {"","k","k","k","n","n","n","t","l","k","m","l","l","l","p","l","m","p","p","t","t","ng","t","t","k","t","p","t"};
            var parts=new System.Collections.Generic.List<string>(); var current=new System.Text.StringBuilder();
            foreach(char ch in name ?? "") {
                // Decomposes the syllable with n = ch - 0xAC00: initial n/588 (21×28), vowel
                // (n%588)/28, final n%28. For example, U+AC01 gives n=1, so "g"+"a"+"k" becomes
                // "Gak". Any pending ASCII run is flushed first, and each syllable becomes its own
                // capitalized part.
                if(ch>=0xAC00&&ch<=0xD7A3){ if(current.Length>0){parts.Add(current.ToString());current.Length=0;} int n=ch-0xAC00; string s=first[n/588]+vowel[(n%588)/28]+final[n%28]; parts.Add(char.ToUpperInvariant(s[0])+s.Substring(1)); }
                else if(ch<128 && (char.IsLetterOrDigit(ch)||ch=='_'||ch=='-'||ch=='.')) current.Append(ch); else if(current.Length>0){parts.Add(current.ToString());current.Length=0;}
            }
            if(current.Length>0)parts.Add(current.ToString());
            // Parts are joined by single spaces. For example, two syllables followed by "abc" give
            // "Ga Gak abc". The result is cut to 32 characters and trailing spaces are trimmed.
            var result=string.Join(" ",parts.ToArray()); return result.Length>32?result.Substring(0,32).TrimEnd():result;
        }
        /// <summary>
        /// Throws ArgumentException carrying a user-facing message for the first rule that fails;
        /// nothing is contacted before this passes.
        /// </summary>
        public static void Validate(string ip,string name,string english,string host,string share,string user,string pass) {
            // TryParse also accepts short forms such as "10.1", so the regex additionally requires
            // four dotted numbers.
            System.Net.IPAddress address; if(!System.Net.IPAddress.TryParse(ip,out address)||address.AddressFamily!=System.Net.Sockets.AddressFamily.InterNetwork||!System.Text.RegularExpressions.Regex.IsMatch(ip,@"^\d+\.\d+\.\d+\.\d+$")) throw new ArgumentException("복합기 IPv4 주소를 확인해 주세요.");
            if(string.IsNullOrWhiteSpace(name)||name.Length>32||System.Text.RegularExpressions.Regex.IsMatch(name,@"[\x00-\x1f]")) throw new ArgumentException("주소록 이름은 1~32자로 입력해 주세요.");
            // The English name and the host are limited to ASCII sets, with limits of 32 and 64
            // characters respectively.
            if(string.IsNullOrWhiteSpace(english)||english.Length>32||!System.Text.RegularExpressions.Regex.IsMatch(english,@"^[A-Za-z0-9 ._-]+$")) throw new ArgumentException("이름(영문)은 영문·숫자 1~32자로 입력해 주세요."); if(string.IsNullOrWhiteSpace(host)||host.Length>64||!System.Text.RegularExpressions.Regex.IsMatch(host,@"^[A-Za-z0-9_.-]+$")) throw new ArgumentException("받을 PC의 호스트 이름 또는 IPv4 주소를 선택해 주세요.");
            // The share must be 1–40 characters from the allowed set. The user must be exactly
            // "scan". The password needs at least 4 characters and no CR or LF.
            if(!System.Text.RegularExpressions.Regex.IsMatch(share??"",@"^[A-Za-z0-9_.$-]{1,40}$")||user!="scan"||string.IsNullOrEmpty(pass)||pass.Length<4||pass.IndexOfAny(new char[]{'\r','\n'})>=0) throw new ArgumentException("교세라는 공유 이름(영문·숫자·_.$- 1~40자), 계정 scan과 공유폴더 설정에 사용한 비밀번호(4자 이상)를 입력해 주세요.");
        }
        /// <summary>
        /// The origin is JSON-serialized into a string literal so quotes are escaped. The IIFE lets
        /// a body use return, and an origin mismatch throws inside the page, which Evaluate turns
        /// into an exception.
        /// </summary>
        private static string Script(string origin, string body) {
            return "(function(){if(location.origin!==" + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(origin) + ")throw Error('Unexpected origin');\n" + Dom + body + "})()";
        }
        /// <summary>
        /// Polls up to 100 times with 200 ms sleeps, about 20 seconds plus evaluation time.
        /// Exceptions from Evaluate are not caught, so they end the wait immediately.
        /// </summary>
        private static string Wait(IKyoceraBrowser browser, string origin, string body, string failure) {
            for(int i=0;i<100;i++){ string value=browser.Evaluate(Script(origin,body)); if(value.Length>0) return value; System.Threading.Thread.Sleep(200); }
            throw new System.InvalidOperationException(failure);
        }
        /// <summary>
        /// Requires Page 1–100, Total 0–1000 and no null names. A non-empty list needs 1 ≤ First ≤
        /// Last ≤ Total and exactly Last−First+1 names. An empty list needs zero names whatever
        /// First and Last hold.
        /// </summary>
        internal static void ValidatePage(AddressPage p) {
            if(p==null||p.Page<1||p.Page>100||p.Total<0||p.Total>1000||p.Names==null||p.Names.Exists(delegate(string n){return n==null;})) throw new System.InvalidOperationException("주소장 목록 형식을 확인하지 못했어요. 저장하지 않았습니다.");
            int expected=p.Total==0?0:p.Last-p.First+1; if(expected!=p.Names.Count||(p.Total>0&&(p.First<1||p.Last<p.First||p.Last>p.Total))) throw new System.InvalidOperationException("주소장 목록 일부를 읽지 못했어요. 저장하지 않았습니다.");
        }
        /// <summary>
        /// The success clause returns JSON only once the reported page equals expected, so a frame
        /// still showing the previous page is not read.
        /// </summary>
        private static AddressPage Page(IKyoceraBrowser browser, string origin, int expected) {
            string json=Wait(browser,origin,ReadPage+"return meta.Page==="+expected+"?JSON.stringify(meta):'';","주소장 목록을 읽지 못했어요. 저장하지 않았습니다."); var p=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<AddressPage>(json); ValidatePage(p); return p;
        }
        /// <summary>
        /// Reloads the list frame with arg1 set to the page number, arg2 set to 0 and arg3 cleared,
        /// which ReadPage requires. It does not wait; the following Page call does.
        /// </summary>
        private static void GoPage(IKyoceraBrowser browser, string origin, int number) {
            browser.Evaluate(Script(origin,"var e=find('img[data-bind=\"click: AddrxAdd\"]');if(!e)throw Error('Missing address list');var d=e.ownerDocument;var f=d.defaultView.frameElement;if(!f)throw Error('Missing address frame');var u=new URL(d.URL);u.searchParams.set('arg1','"+number+"');u.searchParams.set('arg2','0');u.searchParams.set('arg3','');f.src=u.href;return 'page';"));
        }
        /// <summary>
        /// Reads pages in order from 1. seen counts the names so far, each page must start at
        /// seen+1, and Total must not change; otherwise the list changed and an exception is
        /// thrown. For example, with Total 25 in pages of ten, seen reaches 25 after page 3 and the
        /// method returns false. An empty list returns false on page 1. The name comparison is
        /// exact and case-sensitive.
        /// </summary>
        private static bool FindName(IKyoceraBrowser browser,string origin,string name) {
            GoPage(browser,origin,1); int total=-1,seen=0;
            for(int page=1;page<=100;page++){
                var p=Page(browser,origin,page); if(total<0)total=p.Total;
                if(p.Total!=total||(p.Total>0&&p.First!=seen+1)) throw new System.InvalidOperationException("주소장이 확인 중 변경됐어요. 저장하지 않았습니다."); if(p.Names.Contains(name))return true; seen+=p.Names.Count;
                // An empty page while seen < total throws instead of paging forever.
                if(seen==total)return false; if(p.Names.Count==0)throw new System.InvalidOperationException("주소장 페이지를 확인하지 못했어요."); GoPage(browser,origin,page+1);
            }
            throw new System.InvalidOperationException("주소장 전체 페이지를 확인하지 못했어요.");
        }
        /// <summary>
        /// Validates before a browser is started, and using disposes the browser even when
        /// registration throws.
        /// </summary>
        public static string RegisterSmb(string ip,string name,string english,string host,string share,string user,string pass,System.Action<string> log) {
            Validate(ip,name,english,host,share,user,pass); using(var browser=new KyoceraBrowser()) return Register(browser,ip,name,english,host,share,user,pass,log);
        }
        internal static string Register(IKyoceraBrowser browser,string ip,string name,string english,string host,string share,string user,string pass,System.Action<string> log) {
            // Validated again because Register is also reachable directly with another
            // IKyoceraBrowser.
            Validate(ip,name,english,host,share,user,pass);
            var serializer=new System.Web.Script.Serialization.JavaScriptSerializer(); string origin="http://"+ip;
            browser.Open(origin+"/");
            // Waits for the model text in any collected document's body; the matched text is the
            // method's return value.
            string observed=Wait(browser,origin,"return docs.map(function(d){return d.body?d.body.innerText:'';}).join(' ').match(/ECOSYS\\s+M6630cidn/i)?.[0]||'';","교세라 M6630 화면을 확인하지 못했어요. IP와 웹 접속 상태를 확인해 주세요.");
            // Clicks the last visible element whose text is exactly the submenu label. Failing
            // that, it clicks the parent label and returns 'expand', so the caller runs it once
            // more to reach the submenu that has now appeared.
            string openMenu="for(var i=0;i<docs.length;i++){var nodes=Array.from(docs[i].querySelectorAll('div,span,a')).filter(function(e){return visible(e)&&e.textContent.trim()==='본체 주소장';});if(nodes.length){nodes[nodes.length-1].click();return 'open';}}\nfor(var j=0;j<docs.length;j++){var ns=Array.from(docs[j].querySelectorAll('div,span,a')).filter(function(e){return visible(e)&&e.textContent.trim()==='주소장';});if(ns.length){ns[ns.length-1].click();return 'expand';}}return '';";
            string menu=Wait(browser,origin,openMenu,"주소장 메뉴를 찾지 못했어요."); if(menu=="expand") Wait(browser,origin,openMenu,"본체 주소장 메뉴를 찾지 못했어요.");
            // The list counts as ready once its add-entry image is findable.
            Wait(browser,origin,"return find('img[data-bind=\"click: AddrxAdd\"]')?'list':'';","교세라 주소장을 읽지 못했어요. 장비의 주소장 접근 권한을 확인해 주세요.");
            log("교세라 본체 주소장 접속. 관리자 로그인 없이 신규 등록을 진행합니다.");
            // name_json is a JavaScript string literal used later by link and the detail check.
            // The duplicate check runs before any form is opened.
            string name_json=serializer.Serialize(name); if(FindName(browser,origin,name)) throw new System.InvalidOperationException("같은 주소록 이름이 이미 있어요. 기존 주소를 확인하거나 다른 이름을 입력해 주세요.");
            browser.Evaluate(Script(origin,"find('img[data-bind=\"click: AddrxAdd\"]').click();return 'new';"));
            // The new-entry form is ready when the ID field exists, the name field is empty and
            // the URL's arg4 is '0'. The ID field holds the slot, which must parse to 1–250.
            string slotText=Wait(browser,origin,"var e=find('input[name=arg06_sID]');var n=find('input[name=arg07_Name]');return e&&n&&n.value===''&&new URL(e.ownerDocument.URL).searchParams.get('arg4')==='0'?e.value:'';","신규 개인 주소 양식을 찾지 못했어요. 저장하지 않았습니다."); int slot; if(!int.TryParse(slotText,out slot)||slot<1||slot>250)throw new System.InvalidOperationException("사용 가능한 주소 번호를 확인하지 못했어요.");
            // Maps form field names to values, with the SMB port fixed at 445. The map is
            // serialized once and embedded as a JavaScript object literal.
            var dict=new System.Collections.Generic.Dictionary<string,string>{{"arg07_Name",name},{"arg25_furi",english},{"arg09_SMBAddress",host},{"arg38","445"},{"arg10_SMBPathName",share},{"arg11_SMBLoginName",user},{"SMBPassword",pass}}; string json=serializer.Serialize(dict);
            browser.Evaluate(Script(origin,"var values="+json+";Object.keys(values).forEach(function(k){put(find('input[name=\"'+k+'\"]'),values[k]);});return 'filled';"));
            // Submits only if every field holds exactly its value and the e-mail, FTP and fax
            // fields are empty.
            string filled=browser.Evaluate(Script(origin,"var values="+json+";return Object.keys(values).every(function(k){var e=find('input[name=\"'+k+'\"]');return e&&e.value===values[k];})&&['arg08_Email','arg13_FTPAddress','arg17_FAXNumber'].every(function(k){var e=find('input[name=\"'+k+'\"]');return e&&e.value==='';})?'ok':'';"));
            if(filled!="ok")throw new System.InvalidOperationException("입력값을 확인하지 못해서 제출하지 않았어요.");
            log("교세라 신규 주소 "+slotText+": 이름·영문 이름·PC·공유폴더 확인. 제출합니다.");
            // The click is deferred with setTimeout so the evaluate call returns before the page
            // navigates. A failure is only logged and never retried, leaving the verification
            // below to decide the outcome.
            try{browser.Evaluate(Script(origin,"var e=find('input[name=submit001]');if(!visible(e)||e.disabled)throw Error('Missing submit');setTimeout(function(){e.click();},0);return 'submitted';"));}catch(Exception){log("제출 응답을 확인하지 못해 주소장을 다시 읽습니다. 중복 제출하지 않습니다.");}
            // After submitting, this waits for the list, rescans it for the name, opens that entry
            // and compares every field except the password, plus the slot ID. Any failure in the
            // block is replaced by one message that asks the user to check the address book and
            // states that nothing was resubmitted.
            try{ Wait(browser,origin,"return find('img[data-bind=\"click: AddrxAdd\"]')?'list':'';","저장 확인 대기 시간 초과"); if(!FindName(browser,origin,name))throw new System.InvalidOperationException("저장한 이름을 찾지 못했어요."); browser.Evaluate(Script(origin,"link("+name_json+").click();return 'detail';")); Wait(browser,origin,"var e=find('input[name=arg07_Name]');return e&&e.value==="+name_json+"?'detail':'';","저장 상세 정보 대기 시간 초과"); dict.Remove("SMBPassword");dict.Add("arg06_sID",slotText);json=serializer.Serialize(dict); string verify=browser.Evaluate(Script(origin,"var values="+json+";return Object.keys(values).every(function(k){var e=find('input[name=\"'+k+'\"]');return e&&e.value===values[k];})?'ok':'';")); if(verify!="ok")throw new System.InvalidOperationException("등록값 불일치"); }catch(Exception){throw new System.InvalidOperationException("저장된 등록값을 확인하지 못했어요. 중복 등록을 막기 위해 다시 제출하지 않았습니다. 복합기 주소장에서 ["+name+"]을 확인해 주세요.");}
            // Returns the model text observed on the device page.
            log("교세라 주소 "+slotText+" 저장 및 이름·영문 이름·PC·폴더·계정 확인 완료. 실제 스캔은 복합기에서 확인해 주세요."); return observed;
        }
        /// <summary>
        /// Deserialized from ReadPage's meta JSON; the property names match its keys.
        /// </summary>
        internal sealed class AddressPage { public int Page{get;set;} public int First{get;set;} public int Last{get;set;} public int Total{get;set;} public System.Collections.Generic.List<string> Names{get;set;} }
    }
    /// <summary>
    /// Register needs only these two operations, so any implementation that opens a URL and returns
    /// string results from scripts can drive it.
    /// </summary>
    internal interface IKyoceraBrowser { void Open(string address); string Evaluate(string script); }
    /// <summary>
    /// Runs headless Edge and sends DevTools protocol commands one at a time over a WebSocket,
    /// blocking until each reply arrives.
    /// </summary>
    internal sealed class KyoceraBrowser : IDisposable, IKyoceraBrowser {
        /// <summary>
        /// MaxJsonLength also bounds the /json/list reply parsed in Open.
        /// </summary>
        private readonly System.Web.Script.Serialization.JavaScriptSerializer serializer=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=4000000};
        private System.Net.WebSockets.ClientWebSocket socket;
        private System.Diagnostics.Process browser;
        private string profile;
        /// <summary>
        /// Incremented for every command, including dialog replies; Call matches replies by this
        /// id.
        /// </summary>
        private int commandId;
        /// <summary>
        /// Holds the message of the most recent page dialog.
        /// </summary>
        public string LastAlert="";
        /// <summary>
        /// Tries Program Files (x86), then Program Files, then local application data; the first
        /// msedge.exe found wins.
        /// </summary>
        public static string EdgePath() {
            string[] roots={Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)};
            foreach(string root in roots){string candidate=System.IO.Path.Combine(root,"Microsoft","Edge","Application","msedge.exe");if(System.IO.File.Exists(candidate))return candidate;}
            throw new System.InvalidOperationException("Microsoft Edge를 설치한 Windows PC에서 실행해 주세요.");
        }
        /// <summary>
        /// Binds port 0 to let the OS choose a loopback port, then releases it for Edge's debugging
        /// endpoint.
        /// </summary>
        public void Open(string address){var listener=new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback,0);listener.Start();int port=((System.Net.IPEndPoint)listener.LocalEndpoint).Port;listener.Stop();
            // A uniquely named temporary profile; its Preferences file turns off password saving.
            profile=System.IO.Path.Combine(System.IO.Path.GetTempPath(),"MELTATRA-AddressBook-"+Guid.NewGuid().ToString("N"));System.IO.Directory.CreateDirectory(System.IO.Path.Combine(profile,"Default"));
            System.IO.File.WriteAllText(System.IO.Path.Combine(profile,"Default","Preferences"),"{\"credentials_enable_service\":false,\"profile\":{\"password_manager_enabled\":false}}",System.Text.Encoding.UTF8);
            var startInfo=new System.Diagnostics.ProcessStartInfo(EdgePath(),"--headless=new --disable-gpu --remote-debugging-address=127.0.0.1 --remote-debugging-port="+port+" --user-data-dir=\""+profile+"\" --no-first-run --no-default-browser-check --disable-sync --disable-features=PasswordManagerOnboarding about:blank"){UseShellExecute=false,CreateNoWindow=true,WindowStyle=System.Diagnostics.ProcessWindowStyle.Hidden};
            // Polls /json/list up to 100 times at 150 ms intervals for a page target's WebSocket
            // URL. A WebException means the endpoint is not up yet, so polling continues.
            browser=System.Diagnostics.Process.Start(startInfo);string websocket=null;for(int i=0;i<100&&websocket==null;i++){System.Threading.Thread.Sleep(150);try{var rq=System.Net.WebRequest.Create("http://127.0.0.1:"+port+"/json/list");rq.Proxy=null;rq.Timeout=1000;using(var rs=rq.GetResponse())using(var r=new System.IO.StreamReader(rs.GetResponseStream()))foreach(object item in (object[])serializer.DeserializeObject(r.ReadToEnd())){var value=(Dictionary<string,object>)item;if((string)value["type"]=="page"&&value.ContainsKey("webSocketDebuggerUrl")){websocket=(string)value["webSocketDebuggerUrl"];break;}}}catch(System.Net.WebException){}}
            if(websocket==null)throw new System.InvalidOperationException("전용 Edge 창에 연결할 수 없습니다. 보안 정책 또는 Edge 설치 상태를 확인해 주세요.");
            socket=new System.Net.WebSockets.ClientWebSocket();socket.Options.Proxy=null;using(var timeout=new System.Threading.CancellationTokenSource(10000))socket.ConnectAsync(new Uri(websocket),timeout.Token).GetAwaiter().GetResult();
            // Page.enable makes the browser send dialog-opening events, which Call depends on.
            Call("Page.enable",new Dictionary<string,object>());Navigate(address);
        }
        /// <summary>
        /// Sends the request with the next id, then reads whole messages until the reply with that
        /// id arrives. A single 20-second timeout covers the send and every receive.
        /// </summary>
        private Dictionary<string,object> Call(string method,object parameters){
            int id=++commandId;byte[] request=System.Text.Encoding.UTF8.GetBytes(serializer.Serialize(new{id=id,method=method,@params=parameters}));
            using(var timeout=new System.Threading.CancellationTokenSource(20000)){
                socket.SendAsync(new ArraySegment<byte>(request),System.Net.WebSockets.WebSocketMessageType.Text,true,timeout.Token).GetAwaiter().GetResult();
                while(true){
                    string text;using(var memory=new System.IO.MemoryStream()){var buffer=new byte[65536];System.Net.WebSockets.WebSocketReceiveResult result;
                        // The byte cap is the serializer's MaxJsonLength.
                        do{result=socket.ReceiveAsync(new ArraySegment<byte>(buffer),timeout.Token).GetAwaiter().GetResult();if(result.MessageType==System.Net.WebSockets.WebSocketMessageType.Close)throw new System.IO.IOException("브라우저가 닫혔습니다.");memory.Write(buffer,0,result.Count);if(memory.Length>serializer.MaxJsonLength)throw new System.IO.IOException("응답이 너무 큽니다.");}while(!result.EndOfMessage);
                        text=System.Text.Encoding.UTF8.GetString(memory.ToArray());}
                    var response=(Dictionary<string,object>)serializer.DeserializeObject(text);
                    // Dialogs block the page, so they are answered here. Alerts are accepted; any
                    // other dialog is dismissed and then throws. The loop then keeps waiting for
                    // the original reply.
                    if(response.ContainsKey("method")&&Convert.ToString(response["method"])=="Page.javascriptDialogOpening"){var dialog=(Dictionary<string,object>)response["params"];bool accepted=Convert.ToString(dialog["type"])=="alert";LastAlert=Convert.ToString(dialog["message"]);byte[] answer=System.Text.Encoding.UTF8.GetBytes(serializer.Serialize(new{id=++commandId,method="Page.handleJavaScriptDialog",@params=new{accept=accepted}}));socket.SendAsync(new ArraySegment<byte>(answer),System.Net.WebSockets.WebSocketMessageType.Text,true,timeout.Token).GetAwaiter().GetResult();if(!accepted)throw new System.InvalidOperationException("복합기가 추가 확인을 요청했어요. 웹 주소장을 직접 확인해 주세요.");continue;}
                    // Skips events and replies to other commands.
                    if(!response.ContainsKey("id")||Convert.ToInt32(response["id"])!=id)continue;
                    if(response.ContainsKey("error"))throw new System.InvalidOperationException("브라우저 명령이 실패했습니다. 페이지가 이동 중이거나 예상한 화면과 다릅니다.");
                    return (Dictionary<string,object>)response["result"];
                }
            }
        }
        /// <summary>
        /// Returns once the command is acknowledged, not when loading finishes; callers poll with
        /// Wait.
        /// </summary>
        public void Navigate(string url){Call("Page.navigate",new{url=url});}
        public string Evaluate(string script){
            // Script exceptions, including origin mismatches and put failures, become
            // InvalidOperationException. A result without a value, such as undefined, returns "".
            var result=Call("Runtime.evaluate",new{expression=script,returnByValue=true});if(result.ContainsKey("exceptionDetails"))throw new System.InvalidOperationException("예상한 복합기 화면과 다릅니다. 브라우저 화면을 확인해 주세요.");
            var value=(Dictionary<string,object>)result["result"];if(!value.ContainsKey("value"))return "";return Convert.ToString(value["value"]);
        }
        public void Dispose(){
            // Close errors are ignored. The process gets 3 seconds to exit before it is killed,
            // and the profile is deleted only when its path has the temporary prefix.
            if(socket!=null){try{Call("Browser.close",new{});}catch{}socket.Dispose();socket=null;}
            if(browser!=null){try{if(!browser.WaitForExit(3000)){browser.Kill();browser.WaitForExit(3000);}}catch{}browser.Dispose();}
            if(profile!=null&&profile.StartsWith(System.IO.Path.Combine(System.IO.Path.GetTempPath(),"MELTATRA-AddressBook-"),StringComparison.OrdinalIgnoreCase)){try{System.IO.Directory.Delete(profile,true);}catch{}}
        }
    }
}
