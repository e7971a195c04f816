/*
 * Hosts a WebView2 browser on the merchant site's buyer square and lets collection code reuse the
 * square's own logged-in buyer-list request. An injected hook script watches the page's fetch and
 * XHR calls to the buyer endpoint, posts a status string for each change, and keeps a snapshot of
 * the latest successful request under a page-generated scope. Collection code reads that snapshot,
 * rewrites its paging, and replays it through a guarded native fetch inside the page; each answer
 * comes back as a web message matched to a receipt id. Contact lookups take the same route after a
 * permission call, and buyer detail metrics are read by polling a hidden second browser that
 * shares the profile. A revision counter, the in-flight navigation id and the active scope
 * together discard stale results whenever the page navigates or starts a new list request.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using DarenAssist.Core.Collection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using ElnoTix.UploadContracts;
namespace DarenAssist.App;

/// <summary>
/// Callers set OnStartCollectAsync, OnStopCollect and OnScopeLost, and report the run state back
/// through SetCollectionBusy; the control never marks itself busy from its own Start click.
/// </summary>
public sealed class CollectPanel : UserControl
{
    /// <summary>
    /// Target of the login, square and first-start navigations; both fetch scripts refuse to run
    /// unless the current page path is exactly this path.
    /// </summary>
    const string BuyerList = "https://ark.xiaohongshu.com/app-distribution/live-broadcast/kol";
    /// <summary>
    /// Fixed list page size: FetchBuyerPageAsync rejects any other size, and it is also the
    /// people-limit default.
    /// </summary>
    public const int BuyerPageSize = 20;
    readonly string _browserDirectory;
    readonly WebView2 _web;
    readonly Label _addr;
    readonly Label _buyerSquareStatus;
    readonly NumericUpDown _peopleLimit;
    readonly Button _startCollect;
    readonly CheckBox _continuous;
    readonly CheckBox _collectContacts;
    /// <summary>
    /// True only while the most recent applied status is BUYER_READY; it gates the Start button,
    /// snapshot reads and HasReadyBuyerSquare.
    /// </summary>
    bool _pageRequestReady;
    bool _isBusy;
    /// <summary>
    /// Incremented on every InvalidateScope; async reads copy it before awaiting and drop their
    /// result if it moved, so a result computed for an old page is never applied.
    /// </summary>
    long _scopeRevision;
    /// <summary>
    /// Lets only the newest of overlapping status reads win: read A takes 1, read B takes 2, and if
    /// A returns after B started, 1 != 2 and A is ignored.
    /// </summary>
    long _statusReadRevision;
    /// <summary>
    /// Set at NavigationStarting and cleared when the matching NavigationCompleted arrives; while
    /// it is non-null, status reads, snapshot reads and detail scope checks all refuse to proceed.
    /// </summary>
    ulong? _navigationId;
    /// <summary>
    /// Page-generated scope copied from the last accepted snapshot; every replayed fetch passes it
    /// back so the page-side native fetch rejects the call once a newer list request has replaced
    /// it. Null means no replay may run.
    /// </summary>
    string? _activeBuyerScope;
    /// <summary>
    /// Pairs each injected fetch with the web message that carries its answer; a receipt is
    /// registered before the script runs and removed on every exit path.
    /// </summary>
    readonly FetchReceiptBroker _fetchReceipts;
    /// <summary>
    /// Shared initialization task; IsLoggedInReady and EnsureInitializedAsync inspect its result to
    /// decide whether a new attempt is needed.
    /// </summary>
    Task<bool>? _initTask;
    readonly Button _stopCollect;
    public Func<Task>? OnStartCollectAsync;
    public Action? OnStopCollect;
    /// <summary>
    /// Raised when the scope is lost during a run; when unset, InvalidateScope calls OnStopCollect
    /// instead.
    /// </summary>
    public Action? OnScopeLost;

    /// <summary>
    /// Body of the buyer replay; RunBuyerFetchAsync wraps it in a function that first declares
    /// __id, __scope, __u, __m, __b and __ct as JSON literals. It rechecks the page and endpoint
    /// inside the page, allows only GET and POST, and refuses redirects. The script synchronously
    /// returns 'sent', 'blocked' or 'failed', while the response body arrives later as a message of
    /// the form FETCH:id:text, or FETCH:id: followed by an error marker and a reason. The response
    /// is capped at 5,000,000 bytes, checked against content-length first and then against the
    /// running byte count while streaming.
    /// </summary>
    const string BuyerFetchScript = """
          try{
            var __page=new URL(location.href);
            if(__page.protocol!=='https:'||__page.hostname!=='ark.xiaohongshu.com'||__page.port!==''||
               __page.username!==''||__page.password!==''||__page.pathname!=='/app-distribution/live-broadcast/kol'){
              window.chrome.webview.postMessage('FETCH:'+__id+':__ERR__untrusted-source');return 'blocked';
            }
            var __x=new URL(__u,location.href);
            if(__x.protocol!=='https:'||__x.hostname!=='ark.xiaohongshu.com'||__x.port!==''||
               __x.pathname!=='/app_api/edith/distribution/distributor-square/live/buyers'){
              window.chrome.webview.postMessage('FETCH:'+__id+':__ERR__untrusted-endpoint');return 'blocked';
            }
            if(/invite|invitation|outbound|send/i.test(decodeURIComponent(__x.pathname))){
              window.chrome.webview.postMessage('FETCH:'+__id+':__ERR__blocked-outbound');return 'blocked';
            }
            __m=String(__m||'GET').toUpperCase();
            if(__m!=='GET'&&__m!=='POST'){
              window.chrome.webview.postMessage('FETCH:'+__id+':__ERR__unsupported-method');return 'blocked';
            }
            var __opt={method:__m,credentials:'include',redirect:'error',cache:'no-store',headers:{}};
            if(__ct)__opt.headers['Content-Type']=String(__ct);
            if(__m==='POST'){
              __opt.body=String(__b==null?'':__b);
            }
            var __safeFetch=window.__darenQianfanFetchNative;
            if(typeof __safeFetch!=='function'){
              window.chrome.webview.postMessage('FETCH:'+__id+':__ERR__safe-fetch-unavailable');return 'blocked';
            }
            __safeFetch(__x.href,__opt,__scope).then(async function(r){
              if(!r.ok){window.chrome.webview.postMessage('FETCH:'+__id+':__ERR__http-'+String(r.status));return null;}
              var __len=Number(r.headers.get('content-length')||0);
              if(__len>5000000){window.chrome.webview.postMessage('FETCH:'+__id+':__ERR__response-too-large');return null;}
              if(!r.body||typeof r.body.getReader!=='function'||typeof TextDecoder==='undefined'){
                window.chrome.webview.postMessage('FETCH:'+__id+':__ERR__response-stream-unavailable');return null;
              }
              var __reader=r.body.getReader(),__decoder=new TextDecoder(),__total=0,__out='';
              while(true){
                var __part=await __reader.read();if(__part.done)break;
                __total+=__part.value.byteLength;
                if(__total>5000000){try{await __reader.cancel();}catch(e){}window.chrome.webview.postMessage('FETCH:'+__id+':__ERR__response-too-large');return null;}
                __out+=__decoder.decode(__part.value,{stream:true});
              }
              return __out+__decoder.decode();
            }).then(function(t){
              if(t===null)return;
              t=String(t==null?'':t);
              window.chrome.webview.postMessage('FETCH:'+__id+':'+t);
            }).catch(function(e){
              var reason=e&&(e.message==='scope-changed'||e.name==='AbortError')?'scope-changed':'network-error';
              window.chrome.webview.postMessage('FETCH:'+__id+':__ERR__'+reason);
            });
            return 'sent';
          }catch(e){window.chrome.webview.postMessage('FETCH:'+__id+':__ERR__script-failed');return 'failed';}
        """;

    /// <summary>
    /// Same shape as the buyer script but restricted to POST with a JSON body, to the two contact
    /// paths with no query or hash, and to a 1,000,000-byte response; it is wrapped with only __id,
    /// __scope, __u and __b. Scope-change and abort failures are reported as scope-changed, and
    /// every other rejection as network-error.
    /// </summary>
    const string ArkContactFetchScript = """
          try{
            var __page=new URL(location.href);
            if(__page.protocol!=='https:'||__page.hostname!=='ark.xiaohongshu.com'||__page.port!==''||
               __page.username!==''||__page.password!==''||__page.pathname!=='/app-distribution/live-broadcast/kol'){
              window.chrome.webview.postMessage('FETCH:'+__id+':__ERR__untrusted-source');return 'blocked';
            }
            var __x=new URL(__u,location.href);
            var __path=__x.pathname;
            var __allowed=__path==='/app_api/edith/distribution/selection-center/query/buyer/contact/auth'||
                          __path==='/app_api/edith/distribution/selection-center/contact/info/query';
            if(__x.protocol!=='https:'||__x.hostname!=='ark.xiaohongshu.com'||__x.port!==''||
               __x.search!==''||__x.hash!==''||!__allowed){
              window.chrome.webview.postMessage('FETCH:'+__id+':__ERR__untrusted-endpoint');return 'blocked';
            }
            if(/invite|invitation|outbound|send/i.test(decodeURIComponent(__path))){
              window.chrome.webview.postMessage('FETCH:'+__id+':__ERR__blocked-outbound');return 'blocked';
            }
            var __safeFetch=window.__darenQianfanFetchNative;
            if(typeof __safeFetch!=='function'){
              window.chrome.webview.postMessage('FETCH:'+__id+':__ERR__safe-fetch-unavailable');return 'blocked';
            }
            var __opt={method:'POST',credentials:'include',redirect:'error',cache:'no-store',
              headers:{'Content-Type':'application/json;charset=UTF-8'},body:String(__b||'')};
            __safeFetch(__x.href,__opt,__scope).then(async function(r){
              if(!r.ok){window.chrome.webview.postMessage('FETCH:'+__id+':__ERR__http-'+String(r.status));return null;}
              var __len=Number(r.headers.get('content-length')||0);
              if(__len>1000000){window.chrome.webview.postMessage('FETCH:'+__id+':__ERR__response-too-large');return null;}
              if(!r.body||typeof r.body.getReader!=='function'||typeof TextDecoder==='undefined'){
                window.chrome.webview.postMessage('FETCH:'+__id+':__ERR__response-stream-unavailable');return null;
              }
              var __reader=r.body.getReader(),__decoder=new TextDecoder(),__total=0,__out='';
              while(true){
                var __part=await __reader.read();if(__part.done)break;
                __total+=__part.value.byteLength;
                if(__total>1000000){try{await __reader.cancel();}catch(e){}window.chrome.webview.postMessage('FETCH:'+__id+':__ERR__response-too-large');return null;}
                __out+=__decoder.decode(__part.value,{stream:true});
              }
              return __out+__decoder.decode();
            }).then(function(t){
              if(t===null)return;
              window.chrome.webview.postMessage('FETCH:'+__id+':'+String(t==null?'':t));
            }).catch(function(e){
              var reason=e&&(e.message==='scope-changed'||e.name==='AbortError')?'scope-changed':'network-error';
              window.chrome.webview.postMessage('FETCH:'+__id+':__ERR__'+reason);
            });
            return 'sent';
          }catch(e){window.chrome.webview.postMessage('FETCH:'+__id+':__ERR__script-failed');return 'failed';}
        """;

    /// <summary>
    /// Runs in each new document, but acts only in the top frame on the expected origin, and only
    /// once per window. Any URL change through history, popstate, hashchange or pagehide resets it
    /// to BUYER_WAITING. Each buyer-list request made on the square starts a generation whose scope
    /// is documentId plus a counter and which owns an AbortController. The response must have a 2xx
    /// status, no redirect, the same URL and a usable id in its first 100 rows. Only then is it
    /// stored as latest. Replays through __darenQianfanFetchNative carry the current controller's
    /// signal, so starting a new list request aborts them.
    /// </summary>
    const string HookScript = """
        (function(){
          const origin='https://ark.xiaohongshu.com';
          const square='/app-distribution/live-broadcast/kol';
          const buyers='/app_api/edith/distribution/distributor-square/live/buyers';
          const contactAuth='/app_api/edith/distribution/selection-center/query/buyer/contact/auth';
          const contactInfo='/app_api/edith/distribution/selection-center/contact/info/query';
          const requestLimit=1000000, responseLimit=5000000;
          function arkUrl(raw){
            try{
              const u=new URL(raw,location.href);
              return u.origin===origin&&u.username===''&&u.password===''?u:null;
            }catch(e){return null;}
          }
          if(window!==window.top||!arkUrl(location.href)||window.__darenBuyerHook)return;
          window.__darenBuyerHook=true;

          let observedLocation=location.href;
          let latest=null, current=null, state='BUYER_WAITING', generation=0;
          const documentId=Date.now().toString(36)+'-'+Math.random().toString(36).slice(2);
          function onSquare(){
            return arkUrl(location.href)?.pathname===square;
          }
          function buyerTarget(raw){
            const u=arkUrl(raw);
            return u&&u.pathname===buyers&&u.hash===''?u:null;
          }
          function setState(next){
            state=next;
            try{window.chrome.webview.postMessage(next);}catch(e){}
          }
          function reset(){
            current?.replay.abort();
            current=null;
            latest=null;
            setState('BUYER_WAITING');
          }
          function syncLocation(){
            if(observedLocation===location.href)return;
            observedLocation=location.href;
            reset();
          }
          for(const key of ['pushState','replaceState']){
            const native=history[key];
            history[key]=function(){
              const result=native.apply(this,arguments);
              syncLocation();
              return result;
            };
          }
          window.addEventListener('popstate',syncLocation);
          window.addEventListener('hashchange',syncLocation);
          window.addEventListener('pagehide',reset);

          function begin(url,method){
            syncLocation();
            const endpoint=onSquare()?buyerTarget(url):null;
            if(!endpoint||(method!=='GET'&&method!=='POST'))return null;
            current?.replay.abort();
            latest=null;
            current={scope:documentId+'-'+(++generation),url:endpoint.href,method,ts:new Date().toISOString(),
              replay:new AbortController()};
            setState('BUYER_LOADING');
            return current;
          }
          function isCurrent(tracked){
            syncLocation();
            return current===tracked&&onSquare();
          }
          function complete(tracked,status,body,ctype){
            if(!isCurrent(tracked))return;
            if(status==='BUYER_READY'){
              if(ctype.length>200||tracked.method==='POST'&&(!body||body.length>requestLimit)){
                status='BUYER_FAILED';
              }else{
                latest={url:tracked.url,method:tracked.method,body,contentType:ctype,ts:tracked.ts,scope:tracked.scope};
              }
            }
            setState(status);
          }
          function httpStatus(status){
            if(status===401||status===403)return 'BUYER_DENIED';
            if(status===429)return 'BUYER_RATE_LIMIT';
            return status>=200&&status<300?null:'BUYER_FAILED';
          }
          function dtoStatus(dto){
            if(!dto||typeof dto!=='object'||Array.isArray(dto)||
               Object.prototype.hasOwnProperty.call(dto,'success')&&dto.success!==true)return 'BUYER_FAILED';
            const list=dto.data?.distributor_info_list;
            if(!Array.isArray(list))return 'BUYER_FAILED';
            if(list.length===0)return 'BUYER_EMPTY';
            // 只核对常规列表首屏内是否存在至少一个可用的买手标识。
            for(let i=0;i<Math.min(list.length,100);i++){
              const row=list[i];
              if(!row||typeof row!=='object'||Array.isArray(row))continue;
              const nested=row.distributor_data_info;
              const source=nested&&typeof nested==='object'&&!Array.isArray(nested)?nested:row;
              const id=(typeof source.distributor_id==='string'?source.distributor_id.trim():'')||
                       (typeof source.host_id==='string'?source.host_id.trim():'');
              if(id&&id.length<=128&&!/[\x00-\x1f\x7f-\x9f]/.test(id))return 'BUYER_READY';
            }
            return 'BUYER_FAILED';
          }
          async function readText(message,limit){
            if(Number(message.headers?.get('content-length')||0)>limit||!message.body)return null;
            const reader=message.body.getReader(), decoder=new TextDecoder();
            let bytes=0, contents='';
            try{
              while(true){
                const part=await reader.read();
                if(part.done)return contents+decoder.decode();
                bytes+=part.value.byteLength;
                if(bytes>limit){
                  void reader.cancel().catch(function(){});
                  return null;
                }
                contents+=decoder.decode(part.value,{stream:true});
              }
            }finally{
              reader.releaseLock();
            }
          }
          function bodyText(body){
            if(typeof body==='string')return body.length<=requestLimit?body:null;
            if(body instanceof URLSearchParams)return bodyText(body.toString());
            return null;
          }
          function contentType(headers){
            try{
              if(!headers)return '';
              if(typeof headers.get==='function')return String(headers.get('content-type')||'');
              if(Array.isArray(headers)){
                for(var i=0;i<headers.length;i++)if(headers[i]&&String(headers[i][0]).toLowerCase()==='content-type')return String(headers[i][1]);
              }
              for(var k in headers)if(Object.prototype.hasOwnProperty.call(headers,k)&&String(k).toLowerCase()==='content-type')return String(headers[k]);
            }catch(e){}
            return '';
          }
          function latestRequest(){
            syncLocation();
            return onSquare()?latest:null;
          }
          Object.defineProperties(window,{
            __darenGetBuyerRequest:{value:function(){const r=latestRequest();return r?{...r}:null;}},
            __darenGetBuyerSquareStatus:{value:function(){syncLocation();return onSquare()?state:'BUYER_WAITING';}}
          });

          const nativeFetch=window.fetch;
          if(typeof nativeFetch==='function'){
            Object.defineProperty(window,'__darenQianfanFetchNative',{value:function(url,opt,scope){
              const active=latestRequest();
              if(!active||active.scope!==scope||!current)return Promise.reject(new TypeError('scope-changed'));
              const u=arkUrl(url), method=opt?.method;
              if(!u||u.hash!==''||
                 !(u.pathname===buyers&&(method==='GET'||method==='POST')||
                   (u.pathname===contactAuth||u.pathname===contactInfo)&&method==='POST'&&u.search===''))
                return Promise.reject(new TypeError('blocked-endpoint'));
              return nativeFetch.call(window,u.href,{...opt,redirect:'error',signal:current.replay.signal});
            }});
            window.fetch=function(input,init){
              let tracked, body, ctype='';
              try{
                const request=input instanceof Request?input:null;
                const method=String(init?.method||request?.method||'GET').toUpperCase();
                tracked=begin(request?.url??input,method);
                if(tracked){
                  ctype=contentType(init?.headers??request?.headers);
                  if(method==='POST'){
                    const supplied=init?.body;
                    if(!ctype&&supplied instanceof URLSearchParams)ctype='application/x-www-form-urlencoded;charset=UTF-8';
                    body=supplied==null&&request
                      ?readText(request.clone(),requestLimit).catch(function(){return null;})
                      :bodyText(supplied);
                  }
                }
              }catch(e){if(tracked)complete(tracked,'BUYER_FAILED');tracked=null;}
              let response;
              try{response=nativeFetch.apply(this,arguments);}
              catch(e){if(tracked)complete(tracked,'BUYER_FAILED');throw e;}
              if(tracked)void response.then(async function(result){
                if(!isCurrent(tracked))return;
                const failed=httpStatus(result.status);
                if(failed){complete(tracked,failed);return;}
                if(result.redirected||buyerTarget(result.url)?.href!==tracked.url){complete(tracked,'BUYER_FAILED');return;}
                const contents=await readText(result.clone(),responseLimit);
                if(!isCurrent(tracked))return;
                const status=contents===null?'BUYER_FAILED':dtoStatus(JSON.parse(contents));
                complete(tracked,status,status==='BUYER_READY'?await body:null,ctype);
              }).catch(function(){complete(tracked,'BUYER_FAILED');});
              return response;
            };
          }
          if(typeof XMLHttpRequest!=='undefined'){
            const xhr=XMLHttpRequest.prototype, opened=new WeakMap();
            const open=xhr.open, send=xhr.send, setHeader=xhr.setRequestHeader;
            xhr.open=function(method,url){
              const result=open.apply(this,arguments);
              if(buyerTarget(url))opened.set(this,{url,method:String(method).toUpperCase(),ctype:''});
              else opened.delete(this);
              return result;
            };
            xhr.setRequestHeader=function(name,value){
              const result=setHeader.apply(this,arguments);
              const request=opened.get(this);
              if(request&&String(name).toLowerCase()==='content-type')request.ctype=String(value);
              return result;
            };
            xhr.send=function(body){
              const request=opened.get(this);
              const tracked=request?begin(request.url,request.method):null;
              if(!tracked)return send.apply(this,arguments);
              const finish=(event)=>{
                if(!isCurrent(tracked))return;
                try{
                  const failed=httpStatus(this.status);
                  if(failed){complete(tracked,failed);return;}
                  if(buyerTarget(this.responseURL)?.href!==tracked.url||Number(event?.loaded||0)>responseLimit||
                     Number(this.getResponseHeader('content-length')||0)>responseLimit){
                    complete(tracked,'BUYER_FAILED');return;
                  }
                  let status='BUYER_FAILED';
                  if(this.responseType==='json'){
                    status=dtoStatus(this.response);
                  }else if(this.responseType===''||this.responseType==='text'){
                    const content=this.responseText;
                    if(content.length<=responseLimit)status=dtoStatus(JSON.parse(content));
                  }
                  complete(tracked,status,tracked.method==='POST'?bodyText(body):null,request.ctype);
                }catch(e){complete(tracked,'BUYER_FAILED');}
              };
              this.addEventListener('loadend',finish,{capture:true,once:true});
              try{return send.apply(this,arguments);}
              catch(e){this.removeEventListener('loadend',finish,true);complete(tracked,'BUYER_FAILED');throw e;}
            };
          }
        })();
        """;

    /// <summary>
    /// Detail page path; a 24-hex-digit buyer id is appended to it to form the only URL the hidden
    /// browser may load.
    /// </summary>
    const string BuyerDetailPath = "/app-distribution/live-blogger-info/";
    /// <summary>
    /// This reason and the session-expired one are written into BuyerDetailStopReason only while it
    /// is null, so the first reason seen in a run is the one kept.
    /// </summary>
    internal const string BuyerDetailRateLimit = "千帆详情请求已达到平台频率限制，请稍后再采集。";
    internal const string BuyerDetailSessionExpired = "千帆商家会话已失效，请在千帆登录后再采集。";
    /// <summary>
    /// Hidden browser created lazily by GetBuyerDetailBrowserAsync and disposed when collection
    /// stops being busy.
    /// </summary>
    WebView2? _detailBrowser;
    /// <summary>
    /// Non-null while a detail read runs; a second concurrent call returns null at once, and
    /// InvalidateScope or CloseBuyerDetailBrowser cancel the running read through it.
    /// </summary>
    CancellationTokenSource? _detailCancellation;
    /// <summary>
    /// Makes the avatar probe run at most once per control instance, even if the probe itself
    /// fails.
    /// </summary>
    bool _detailAvatarProbed;

    /// <summary>
    /// Describes up to 12 image-like elements in the detail header: tag, classes trimmed to 120
    /// characters, rendered size, and only the scheme, host and file extension of each source,
    /// never the full URL.
    /// </summary>
    const string DetailAvatarProbeScript =
"""
(function() {
    const root = document.querySelector('.blogger-base-info');
    if (!root) return { found: false };
    function src(value) {
        try { const u = new URL(value, location.href); const m = u.pathname.match(/\.[A-Za-z0-9]{1,5}$/);
              return { scheme: u.protocol, host: u.host, ext: m ? m[0] : '' }; } catch { return null; }
    }
    const out = [];
    for (const el of root.querySelectorAll('img, [style*="background-image"], picture source')) {
        const r = el.getBoundingClientRect();
        const bg = (getComputedStyle(el).backgroundImage.match(/url\(["']?(.*?)["']?\)/) || [])[1];
        out.push({ tag: el.tagName.toLowerCase(), cls: String(el.className || '').slice(0, 120),
                   parentCls: String(el.parentElement?.className || '').slice(0, 120),
                   width: Math.round(r.width), height: Math.round(r.height),
                   src: el.getAttribute('src') ? src(el.getAttribute('src')) : null,
                   srcset: !!el.getAttribute('srcset'), background: bg ? src(bg) : null });
        if (out.length >= 12) break;
    }
    return { found: true, images: out };
})()
""";

    /// <summary>
    /// A function expression that ReadBuyerDetailAsync calls with the expected URL and name. It
    /// returns null unless the location matches exactly, the visible nickname equals the expected
    /// name, and every period selector reads the 30-day option. Values come only from visible cells
    /// outside lock markers, at most 128 characters, and must contain a digit, except that the
    /// last-live-time field also accepts relative day words. The first value seen for each label
    /// wins. Each group is packed as JSON with periodDays 30, or null when empty. AllPanelsPresent
    /// requires one known label in all four sections.
    /// </summary>
    const string DetailReadScript =
@"(function(expectedUrl, expectedName) {
    if (location.href !== expectedUrl) return null;

    function visible(element) {
        if (!element?.getClientRects().length) return false;
        for (let node = element; node; node = node.parentElement) {
            const style = getComputedStyle(node);
            if (node.hidden || node.getAttribute('aria-hidden') === 'true' || style.display === 'none'
                || style.visibility !== 'visible' || style.opacity === '0') return false;
        }
        return true;
    }
    function clean(value) {
        return String(value || '').replace(/\s+/g, ' ').trim();
    }
    function text(element) {
        return visible(element) ? clean(element.innerText) : '';
    }
    const nickname = text(document.querySelector('.blogger-base-info .blogger-name'));
    if (!nickname || nickname !== clean(expectedName)) return null;
    const periods = [...document.querySelectorAll('.d-select-description')]
        .map(element => text(element).replace(/\s+/g, ''))
        .filter(value => /^近\d+天$/.test(value));
    if (!periods.includes('近30天') || periods.some(value => value !== '近30天')) return null;

    const lock = '.lock-icon, .lock-data';
    function metricValue(row, field, label) {
        if (!row || !field || row.closest(lock) || row.querySelector(lock)) return null;
        const value = text(field);
        if (value.length > 128) return null;
        return /[0-9]/.test(value) || label === '最近开播时间' && /^(?:今天|昨天|昨日|前天|刚刚)$/.test(value)
            ? value : null;
    }
    function options(section, allowed, output) {
        let present = false;
        for (const card of document.querySelectorAll(section + ' .option-item')) {
            const label = text(card.querySelector('.option-item-label'));
            if (!allowed.includes(label)) continue;
            present = true;
            const value = metricValue(card, card.children[1], label);
            if (value !== null) output[label] ??= value;
        }
        return present;
    }
    const sales = {}, core = {}, fans = {};
    const salesPresent = options('#eCommercePower', ['总销售额', '单场最高销售额', '场均销售额',
        '品牌场均销售额', '客单价', '场均客单价', '合作商家数', '合作商品数'], sales);
    const investmentPresent = options('#liveStreamingInvestment', ['最近开播时间', '近期直播天数', '近期直播场次',
        '场均直播时长', '场均关联笔记数', '场均预约人数'], core);
    const livePresent = options('#liveStreamingPerformance', ['封面点击率', '单场观播人数', '在线人数峰值',
        '平均观看时长', '直播互动率'], core);
    const fanLabels = ['活跃粉丝占比', '全域下单粉丝占比', '粉丝客单价', '下单粉丝占比',
        '下单粉丝场均客单价', '下单粉丝客单价'];
    let fansPresent = false;
    for (const node of document.querySelectorAll('#fanPurchasingPower .panel-label')) {
        const label = text(node);
        if (!fanLabels.includes(label)) continue;
        const row = node.closest('.desc');
        if (!row?.closest('#fanPurchasingPower')) continue;
        fansPresent = true;
        const value = metricValue(row, row.querySelector('.value'), label);
        if (value !== null) fans[label] ??= value;
    }
    function pack(metrics) {
        return Object.keys(metrics).length ? JSON.stringify({ periodDays: 30, metrics }) : null;
    }
    return {
        CoreJson: pack(core),
        FansJson: pack(fans),
        SalesJson: pack(sales),
        AllPanelsPresent: salesPresent && investmentPresent && livePresent && fansPresent
    };
})";

    public bool ContinuousRequested => _continuous.Checked;
    public bool CollectContacts => _collectContacts.Checked;
    public int CollectionPeopleLimit => (int)_peopleLimit.Value;
    public bool HasReadyBuyerSquare => _pageRequestReady;
    /// <summary>
    /// Going busy clears the last stop reason so a new run starts clean. Going idle drops the
    /// active scope, so nothing can be replayed until a fresh snapshot is read, and disposes the
    /// hidden detail browser. The people limit stays disabled in continuous mode because that mode
    /// has no cap to edit.
    /// </summary>
    public void SetCollectionBusy(bool busy)
    {
        _isBusy = busy;
        if (busy)
            BuyerDetailStopReason = null;
        else
        {
            _activeBuyerScope = null;
            CloseBuyerDetailBrowser();
        }
        _peopleLimit.Enabled = !busy && !_continuous.Checked;
        _continuous.Enabled = !busy;
        _collectContacts.Enabled = !busy;
        _stopCollect.Enabled = busy;
        _startCollect.Enabled = !busy && HasReadyBuyerSquare;
    }
    /// <summary>
    /// Builds the toolbar, action row, address bar and browser. The browser itself is only started
    /// once the control is visible and has a window handle.
    /// </summary>
    internal CollectPanel(string browserDirectory)
    {
        Button CreateNavButton(string text) => new() { Text = text, AutoSize = true, Margin = new(0, 0, Ui.Px(6), 0) };
        _browserDirectory = browserDirectory;
        _web = new() { Dock = DockStyle.Fill };
        _addr = new() { AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(90, 90, 90), AutoEllipsis = true };
        _buyerSquareStatus = new() { Name = "buyerSquareStatus", AutoSize = true,
            Padding = new(Ui.Px(8), Ui.Px(7), Ui.Px(8), 0), ForeColor = Ui.Muted,
            Text = "请登录千帆并打开买手广场" };
        _peopleLimit = new()
        {
            Name = "collectionPeopleLimit", Minimum = 1, Maximum = 2000,
            Value = BuyerPageSize, Width = Ui.Px(76), Margin = new(0, Ui.Px(3), Ui.Px(8), 0)
        };
        _startCollect = new() { Name = "startCollection", Text = "开始采集", AutoSize = true,
            Enabled = false };
        _continuous = new() { Name = "continuousCollection", Text = "持续采集", AutoSize = true,
            Margin = new(0, Ui.Px(6), Ui.Px(8), 0) };
        _collectContacts = new() { Name = "collectContacts", Text = "采集联系方式", AutoSize = true,
            Checked = true, Margin = new(0, Ui.Px(6), Ui.Px(8), 0) };
        _fetchReceipts = new();
        _stopCollect = new() { Text = "停止采集", AutoSize = true, Enabled = false };
        // Disabling Stop before raising the callback keeps a double click from stopping twice;
        // SetCollectionBusy enables it again for the next run.
        _stopCollect.Click += (_, _) => { _stopCollect.Enabled = false; OnStopCollect?.Invoke(); };
        var nav = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true,
            Padding = new(Ui.Px(6), Ui.Px(4), 0, Ui.Px(4)),
            BackColor = Color.FromArgb(248, 249, 251) };
        var login = CreateNavButton("登录千帆"); var square = CreateNavButton("千帆买手广场"); var back = CreateNavButton("←");
        var forward = CreateNavButton("→"); var refresh = CreateNavButton("刷新");
        _startCollect.Font = new(_startCollect.Font, FontStyle.Bold);
        Ui.StyleButton(_startCollect, true);
        login.Click += (_, _) => OpenBuyerList();
        square.Click += (_, _) => OpenBuyerList();
        // Back and forward are ignored until the core exists and has history in that direction.
        back.Click += (_, _) => { if (_web.CoreWebView2?.CanGoBack == true) _web.CoreWebView2.GoBack(); };
        forward.Click += (_, _) => { if (_web.CoreWebView2?.CanGoForward == true) _web.CoreWebView2.GoForward(); };
        // Refresh reloads the current page when there is one; otherwise it navigates to the buyer
        // list.
        refresh.Click += (_, _) => OpenBuyerList(reload: true);
        // Busy and ready are checked again here because the button state can lag behind them. A
        // failure in the callback is shown as status text instead of escaping the handler, and the
        // finally block restores the button from the state current at that time.
        _startCollect.Click += async (_, _) =>
        {
            if (_isBusy || !HasReadyBuyerSquare) return;
            if (OnStartCollectAsync is null)
            {
                _buyerSquareStatus.Text = "采集流程尚未就绪";
                return;
            }
            _startCollect.Enabled = false;
            try { await OnStartCollectAsync(); }
            catch { _buyerSquareStatus.Text = "采集未完成，请查看操作日志"; }
            finally { _startCollect.Enabled = !_isBusy && HasReadyBuyerSquare; }
        };
        var peopleLabel = new Label { Text = "采集人数上限", AutoSize = true,
            Padding = new(Ui.Px(5), Ui.Px(7), Ui.Px(3), 0) };
        nav.Controls.AddRange(new Control[] { login, square, back, forward, refresh });
        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true,
            Padding = new(Ui.Px(10), Ui.Px(4), Ui.Px(10), Ui.Px(4)), BackColor = Ui.Surface };
        // The limit is editable only while idle and not in continuous mode, the same rule
        // SetCollectionBusy applies.
        _continuous.CheckedChanged += (_, _) =>
            _peopleLimit.Enabled = !_isBusy && !_continuous.Checked;
        actions.Controls.AddRange(new Control[] { peopleLabel, _peopleLimit,
            _continuous, _collectContacts, _startCollect, _stopCollect, _buyerSquareStatus });

        var addrBar = new Panel { Dock = DockStyle.Top, Height = Ui.Px(22),
            Padding = new(Ui.Px(8), 0, Ui.Px(8), 0) };
        addrBar.Controls.Add(_addr);
        // WinForms docks the last-added control first, so top to bottom the layout is the action
        // row, the navigation row, the address bar, and then the browser filling the rest.
        Controls.Add(_web); Controls.Add(addrBar); Controls.Add(nav); Controls.Add(actions);
        // Both events are handled because either visibility or handle creation can be the one that
        // comes last.
        VisibleChanged += (_, _) => StartBrowserWhenVisible();
        HandleCreated += (_, _) => StartBrowserWhenVisible();
    }
    /// <summary>
    /// Starts initialization once only; later attempts go through EnsureInitializedAsync, which
    /// retries after a failure.
    /// </summary>
    void StartBrowserWhenVisible()
    {
        if (_initTask is null && Visible && IsHandleCreated)
            _ = EnsureInitializedAsync();
    }
    internal void ReloadBuyerSquare() => OpenBuyerList(reload: true);
    /// <summary>
    /// When the browser is not ready, this only starts initialization, which navigates to the list
    /// itself once it succeeds.
    /// </summary>
    void OpenBuyerList(bool reload = false)
    {
        if (!IsLoggedInReady() || _web.CoreWebView2 is not { } core)
        {
            _ = EnsureInitializedAsync();
            return;
        }
        NavigateBuyerList(core, reload);
    }
    /// <summary>
    /// A reload is used only when a page is already loaded; otherwise the list URL is opened. A
    /// failure is shown with its HRESULT in hexadecimal.
    /// </summary>
    void NavigateBuyerList(CoreWebView2 core, bool reload)
    {
        try
        {
            if (reload && !string.IsNullOrEmpty(core.Source))
                core.Reload();
            else
                core.Navigate(BuyerList);
        }
        catch (Exception ex) { _addr.Text = $"打开千帆失败（0x{ex.HResult:X8}），请点「登录千帆」重试。"; }
    }
    /// <summary>
    /// Returns at once in smoke mode, after disposal or before a handle exists. A pending
    /// initialization is shared, and one that finished without success is started again on the next
    /// call.
    /// </summary>
    public Task EnsureInitializedAsync()
    {
        if (AppStorage.IsSafeSmoke || IsDisposed || !IsHandleCreated)
            return Task.CompletedTask;
        if (_initTask is null || (_initTask.IsCompleted && !IsLoggedInReady()))
            _initTask = InitCoreAsync();
        return _initTask;
    }
    /// <summary>
    /// Returns true only when the core exists, the hook is registered and the first navigation has
    /// been issued; every failure becomes address-bar text and a false result.
    /// </summary>
    async Task<bool> InitCoreAsync()
    {
        try
        {
            _addr.Text = "正在启动内置浏览器…";
            // Clears any scope and status left from a previous attempt before the browser is
            // touched.
            InvalidateScope();
            if (_web.CoreWebView2 is null)
            {
                Directory.CreateDirectory(_browserDirectory);
                // 关闭后台页面和被遮挡窗口的定时器与渲染节流，
                // 使浏览器不在前台时买手列表请求仍能按时完成。
                var options = new CoreWebView2EnvironmentOptions(
                    "--disable-background-timer-throttling --disable-renderer-backgrounding " +
                    "--disable-backgrounding-occluded-windows " +
                    "--disable-features=CalculateNativeWinOcclusion");
                var environment = await CoreWebView2Environment.CreateAsync(
                    userDataFolder: _browserDirectory, options: options);
                // Disposal is checked after each await because the control can close while the
                // environment is being created.
                if (IsDisposed) return false;
                await _web.EnsureCoreWebView2Async(environment);
            }
            if (IsDisposed || _web.CoreWebView2 is not { } core) return false;

            // The hook is registered before the first navigation so that it is present in the very
            // first list document.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(HookScript);
            if (IsDisposed) return false;
            core.Settings.AreDefaultContextMenusEnabled = true;
            core.Settings.IsStatusBarEnabled = false;
            core.WebMessageReceived += OnWebMessage;
            // Any top-level navigation invalidates the scope at once and records its id so that
            // only its own completion is acted on.
            core.NavigationStarting += (_, e) => { _navigationId = e.NavigationId; InvalidateScope(); };
            // SourceChanged also fires for same-document URL changes, which raise no
            // NavigationStarting, so the scope is invalidated here too and the status is read
            // again.
            core.SourceChanged += async (_, _) =>
            {
                _addr.Text = core.Source;
                InvalidateScope();
                await RefreshBuyerSquareAsync();
            };
            // Completions of other navigations are ignored; a failed load while on the square
            // shows the failed status instead of leaving it waiting.
            core.NavigationCompleted += async (_, e) =>
            {
                if (_navigationId != e.NavigationId) return;
                _navigationId = null;
                if (e.IsSuccess)
                    await RefreshBuyerSquareAsync();
                else if (BuyerEndpointPolicy.IsBuyerSquarePage(core.Source))
                    SetBuyerSquareStatus("BUYER_FAILED");
            };
            // A browser process failure invalidates the scope, which stops a busy run through
            // OnScopeLost or OnStopCollect.
            core.ProcessFailed += (_, _) => InvalidateScope();
            _addr.Text = "正在打开千帆…";
            NavigateBuyerList(core, reload: false);
            return true;
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
                _addr.Text = ex is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException
                    ? "找不到 WebView2 运行时，安装后请点「刷新」。"
                    : $"内置浏览器启动失败（0x{ex.HResult:X8}），请点「登录千帆」或「刷新」重试。";
            return false;
        }
    }
    /// <summary>
    /// Bumps the revision, drops the scope, cancels any detail read and resets the status; if a run
    /// is in progress, the owner is told that its scope is gone.
    /// </summary>
    void InvalidateScope()
    {
        _scopeRevision++;
        _activeBuyerScope = null;
        _detailCancellation?.Cancel();
        SetBuyerSquareStatus("BUYER_WAITING");
        if (_isBusy) (OnScopeLost ?? OnStopCollect)?.Invoke();
    }
    /// <summary>
    /// BUYER_WAITING and any unknown status fall to the default branch, whose text depends on
    /// whether the browser currently shows the square.
    /// </summary>
    void SetBuyerSquareStatus(string status)
    {
        _pageRequestReady = status == "BUYER_READY";
        _startCollect.Enabled = !_isBusy && HasReadyBuyerSquare;
        _buyerSquareStatus.ForeColor = _pageRequestReady ? Color.FromArgb(22, 140, 60) : Ui.Muted;
        _buyerSquareStatus.Text = status switch
        {
            "BUYER_READY" => "已就绪，将采集当前广场筛选结果",
            "BUYER_LOADING" => "正在加载当前买手列表…",
            "BUYER_EMPTY" => "当前筛选没有买手",
            "BUYER_DENIED" => "请在千帆页面检查登录和商家权限",
            "BUYER_RATE_LIMIT" => "千帆限制了请求频率，请稍后刷新",
            "BUYER_FAILED" => "买手列表加载失败，请在千帆页面刷新",
            _ => BuyerEndpointPolicy.IsBuyerSquarePage(_web.CoreWebView2?.Source)
                ? "等待当前买手列表加载" : "请登录千帆并打开买手广场",
        };
    }
    /// <summary>
    /// Reads the status from the page rather than trusting message text. The result is applied only
    /// if the revision, the read counter, the navigation state and the page are all unchanged
    /// across the await. Script errors are swallowed.
    /// </summary>
    async Task RefreshBuyerSquareAsync()
    {
        if (IsDisposed || _web.CoreWebView2 is not { } core || _navigationId is not null ||
            !BuyerEndpointPolicy.IsBuyerSquarePage(core.Source)) return;
        var revision = _scopeRevision;
        var statusRead = ++_statusReadRevision;
        try
        {
            var raw = await core.ExecuteScriptAsync(
                "typeof window.__darenGetBuyerSquareStatus === 'function' ? window.__darenGetBuyerSquareStatus() : null");
            if (!IsDisposed && revision == _scopeRevision && statusRead == _statusReadRevision &&
                _navigationId is null &&
                BuyerEndpointPolicy.IsBuyerSquarePage(core.Source) &&
                DecodeJsString(raw) is { } status)
                SetBuyerSquareStatus(status);
        }
        catch { }
    }
    /// <summary>
    /// Both the message origin and the browser's current page must be the square. Fetch receipts
    /// are handed to the broker first; once one is consumed, handling stops. A loading or waiting
    /// message means the page has replaced its request, so the scope is dropped before the status
    /// is read again.
    /// </summary>
    async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            if (!BuyerEndpointPolicy.IsBuyerSquarePage(e.Source) ||
                !BuyerEndpointPolicy.IsBuyerSquarePage(_web.CoreWebView2?.Source))
                return;
            var message = e.TryGetWebMessageAsString();
            if (string.IsNullOrEmpty(message)) return;
            if (_fetchReceipts.TryConsume(message)) return;
            if (message is "BUYER_LOADING" or "BUYER_WAITING") InvalidateScope();
            if (message is "BUYER_LOADING" or "BUYER_WAITING" or "BUYER_READY" or
                "BUYER_EMPTY" or "BUYER_DENIED" or "BUYER_FAILED" or "BUYER_RATE_LIMIT")
                await RefreshBuyerSquareAsync();
        }
        catch { }
    }

    /// <summary>
    /// Reflects only that initialization succeeded and a core exists, not that the merchant session
    /// is still valid.
    /// </summary>
    public bool IsLoggedInReady() => _initTask is { IsCompletedSuccessfully: true, Result: true } &&
        _web.CoreWebView2 is not null;

    /// <summary>读取当前广场最近一次正常的买手请求快照。此刻才会访问原始请求内容。</summary>
    public async Task<RememberedBuyerRequest?> GetRememberedBuyerRequestAsync(
        CancellationToken cancellationToken = default)
    {
        // Returns null, rather than throwing, whenever the square is not ready or a navigation is
        // in flight; only cancellation throws.
        cancellationToken.ThrowIfCancellationRequested();
        if (!HasReadyBuyerSquare || _navigationId is not null ||
            _web.CoreWebView2 is not { } core || !BuyerEndpointPolicy.IsBuyerSquarePage(core.Source))
            return null;
        // The revision is captured before the script call so a scope change during the await
        // discards this snapshot.
        var revision = _scopeRevision;
        string? raw;
        try
        {
            raw = await core.ExecuteScriptAsync(
                "(function(){var g=window.__darenGetBuyerRequest;if(typeof g!=='function')return null;var r=g();return r?JSON.stringify(r):null;})();");
        }
        catch { return null; }

        cancellationToken.ThrowIfCancellationRequested();
        if (revision != _scopeRevision || !HasReadyBuyerSquare || _navigationId is not null ||
            !BuyerEndpointPolicy.IsBuyerSquarePage(core.Source))
            return null;
        var json = DecodeJsString(raw);
        if (string.IsNullOrWhiteSpace(json)) return null;

        CapturedBuyerRequest? captured;
        try
        {
            captured = JsonSerializer.Deserialize<CapturedBuyerRequest>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        catch (JsonException) { return null; }
        // Rejects snapshots whose URL fails the endpoint check, whose scope is empty or longer
        // than 100 characters, whose method is not GET or POST, or that are POST without a body.
        if (captured == null || !BuyerEndpointPolicy.IsBuyerEndpoint(captured.Url) ||
            string.IsNullOrEmpty(captured.Scope) || captured.Scope.Length > 100 ||
            captured.Method is not ("GET" or "POST") ||
            (captured.Method == "POST" && string.IsNullOrEmpty(captured.Body)))
            return null;

        // Accepting the snapshot makes its scope the active one, which is what lets later buyer,
        // contact and detail calls run.
        _activeBuyerScope = captured.Scope;
        // An unparseable timestamp becomes null instead of failing the snapshot.
        DateTimeOffset? timestamp = DateTimeOffset.TryParse(captured.Timestamp, out var capturedAt)
            ? capturedAt : null;
        return new RememberedBuyerRequest(captured.Url, captured.Method,
            !string.IsNullOrEmpty(captured.Body), captured.ContentType, timestamp, captured.Body);
    }

    /// <summary>按比较请求的分页键改写副本，并以原生 fetch 读取当前商家会话的数据。</summary>
    public async Task<BuyerFetchResult> FetchBuyerPageAsync(
        RememberedBuyerRequest snapshot, int pageNo,
        CancellationToken cancellationToken = default, int timeoutMs = 30_000)
        => await FetchBuyerPageAsync(snapshot, pageNo, BuyerPageSize, cancellationToken, timeoutMs);

    /// <summary>改写比较请求的分页大小，并以原生 fetch 读取当前商家会话的数据。</summary>
    public async Task<BuyerFetchResult> FetchBuyerPageAsync(
        RememberedBuyerRequest snapshot, int pageNo, int pageSize,
        CancellationToken cancellationToken = default, int timeoutMs = 30_000)
    {
        // Validation order: missing snapshot, page below 1, size other than 20, timeout outside
        // 1,000 to 120,000 ms, then cancellation; each returns a failure code instead of throwing.
        if (snapshot is null) return BuyerFetchResult.Fail("missing-request-snapshot");
        if (pageNo < 1) return BuyerFetchResult.Fail("invalid-page");
        if (pageSize != BuyerPageSize) return BuyerFetchResult.Fail("page-size-must-be-20");
        if (timeoutMs is < 1_000 or > 120_000) return BuyerFetchResult.Fail("invalid-timeout");
        if (cancellationToken.IsCancellationRequested) return BuyerFetchResult.Fail("cancelled");

        // The snapshot itself is left untouched; the rewriter returns a separate request carrying
        // the new page number and size.
        var rewritten = BuyerRequestRewriter.Rewrite(
            snapshot.Url, snapshot.Method, snapshot.Body, snapshot.ContentType, pageNo, pageSize);
        if (!rewritten.Success || rewritten.Request is null)
            return BuyerFetchResult.Fail(rewritten.Error ?? "rewrite-failed");

        var raw = await RunBuyerFetchAsync(rewritten.Request, timeoutMs, cancellationToken);
        if (!raw.Success) return BuyerFetchResult.Fail(raw.Error);
        // A fetch that succeeds but yields an unparseable body still fails, with the parser's
        // error or parse-failed.
        if (!ArkBuyerParser.TryParse(raw.Body, out var buyerPage, out var parseError))
            return BuyerFetchResult.Fail(parseError ?? "parse-failed");
        return BuyerFetchResult.Ok(buyerPage);
    }

    /// <summary>先查询联系方式权限，再按权限读取买手联系方式。</summary>
    public async Task<ArkContactResult> FetchArkContactAsync(
        string buyerId, CancellationToken cancellationToken = default, int timeoutMs = 20_000)
    {
        // Invalid ids and timeouts outside 1,000 to 120,000 ms fail before the browser is touched;
        // cancellation at this point throws.
        if (!ArkContactProtocol.IsValidBuyerId(buyerId))
            return ArkContactResult.Fail("invalid-buyer-id");
        if (timeoutMs is < 1_000 or > 120_000)
            return ArkContactResult.Fail("invalid-timeout");
        cancellationToken.ThrowIfCancellationRequested();

        await EnsureInitializedAsync();
        if (!IsLoggedInReady() || _web.CoreWebView2 is not { } core)
            return ArkContactResult.Fail("browser-not-ready");
        // Contact lookups also need an active scope, so they work only after a buyer snapshot has
        // been read on the current page.
        if (!BuyerEndpointPolicy.IsBuyerSquarePage(core.Source) ||
            _activeBuyerScope is null)
            return ArkContactResult.Fail("qianfan-page-not-ready");

        var contactAuth = BuyerEndpointPolicy.ArkUrl(
            "/app_api/edith/distribution/selection-center/query/buyer/contact/auth");
        var permissionRaw = await RunArkContactFetchAsync(
            contactAuth, ArkContactProtocol.BuildPermissionBody(buyerId), timeoutMs, cancellationToken);
        // Failure codes are prefixed with the step that failed, for example permission-timeout or
        // contact-http-429.
        if (!permissionRaw.Success)
            return ArkContactResult.Fail("permission-" + permissionRaw.Error);
        var permission = ArkContactProtocol.ParsePermission(permissionRaw.Body);
        if (!permission.Success)
            return ArkContactResult.Fail(permission.Error ?? "permission-parse-failed");
        // When neither telephone nor WeChat is allowed, the info endpoint is not called and an
        // empty success is returned with the permission applied.
        if (!permission.TelephoneAllowed && !permission.WechatAllowed)
            return ArkContactProtocol.ApplyPermission(
                ArkContactResult.Ok(null, null, ""), permission);

        var info = BuyerEndpointPolicy.ArkUrl(
            "/app_api/edith/distribution/selection-center/contact/info/query");
        var contactRaw = await RunArkContactFetchAsync(
            info, ArkContactProtocol.BuildQueryBody(buyerId), timeoutMs, cancellationToken);
        // A failed info call still passes through ApplyPermission, so the result keeps the
        // permission flags alongside the error.
        return contactRaw.Success
            ? ArkContactProtocol.ApplyPermission(
                ArkContactProtocol.ParseContact(contactRaw.Body), permission)
            : ArkContactProtocol.ApplyPermission(
                ArkContactResult.Fail("contact-" + contactRaw.Error), permission);
    }

    /// <summary>
    /// The page, outbound and endpoint checks are made here as well as in the script, so a rejected
    /// URL never reaches the page.
    /// </summary>
    async Task<(bool Success, string Body, string Error)> RunBuyerFetchAsync(
        RewrittenBuyerRequest request, int timeoutMs, CancellationToken cancellationToken)
    {
        if (_web.CoreWebView2 is not { } core)
            return (false, "", "browser-not-ready");
        var scope = _activeBuyerScope;
        if (scope is null || !BuyerEndpointPolicy.IsBuyerSquarePage(core.Source))
            return (false, "", "qianfan-page-not-ready");
        if (BuyerEndpointPolicy.IsOutboundPath(request.Url))
            return (false, "", "blocked-outbound");
        if (!BuyerEndpointPolicy.IsBuyerEndpoint(request.Url))
            return (false, "", "untrusted-endpoint");

        // 不把响应作为脚本返回值回传；回执由页面主动发送。
        // 先登记回执再执行脚本，避免完成消息早于等待开始而丢失。
        var receipt = _fetchReceipts.Register();
        // Every value is inserted as a JSON string literal, so quotes or backslashes in the URL or
        // body stay inside the string; a null body becomes a JS null.
        var script = "(function(){" + "var __id=" + JsonSerializer.Serialize(receipt.Id) +
            ";var __scope=" + JsonSerializer.Serialize(scope) +
            ";var __u=" + JsonSerializer.Serialize(request.Url) +
            ";var __m=" + JsonSerializer.Serialize(request.Method) +
            ";var __b=" + (request.Body is null ? "null" : JsonSerializer.Serialize(request.Body)) +
            ";var __ct=" + JsonSerializer.Serialize(request.ContentType ?? "") + ";" + BuyerFetchScript + "})();";
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var early = await core.ExecuteScriptAsync(script);
            // ExecuteScriptAsync returns the script's value as JSON; a null result with no receipt
            // yet means the script did not run to its return.
            if ((early is null || early == "null") && !receipt.Task.IsCompleted)
                return (false, "", "script-failed");
            string body;
            // WaitAsync throws TimeoutException when the page never answers; cancellation by the
            // caller is reported as cancelled.
            try { body = await receipt.Task.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs), cancellationToken); }
            catch (TimeoutException) { return (false, "", "timeout"); }
            catch (OperationCanceledException) { return (false, "", "cancelled"); }
            // An answer that starts with the error marker is split into its reason, so a marker
            // followed by http-429 yields the error http-429.
            if (body.StartsWith(FetchReceiptBroker.ErrorMarker, StringComparison.Ordinal))
                return (false, "", body[FetchReceiptBroker.ErrorMarker.Length..]);
            return (true, body, "");
        }
        catch (OperationCanceledException) { return (false, "", "cancelled"); }
        catch { return (false, "", "script-failed"); }
        finally { _fetchReceipts.TryRemove(receipt.Id); }
    }

    /// <summary>
    /// Same protocol as RunBuyerFetchAsync, but the URL must pass the contact-endpoint check and
    /// the body is always a string.
    /// </summary>
    async Task<(bool Success, string Body, string Error)> RunArkContactFetchAsync(
        string url, string body, int timeoutMs, CancellationToken cancellationToken)
    {
        if (_web.CoreWebView2 is not { } core)
            return (false, "", "browser-not-ready");
        var scope = _activeBuyerScope;
        if (scope is null || !BuyerEndpointPolicy.IsBuyerSquarePage(core.Source))
            return (false, "", "qianfan-page-not-ready");
        if (!BuyerEndpointPolicy.IsContactEndpoint(url))
            return (false, "", "untrusted-endpoint");
        if (BuyerEndpointPolicy.IsOutboundPath(url))
            return (false, "", "blocked-outbound");

        var receipt = _fetchReceipts.Register();
        var script = "(function(){var __id=" + JsonSerializer.Serialize(receipt.Id) +
            ";var __scope=" + JsonSerializer.Serialize(scope) +
            ";var __u=" + JsonSerializer.Serialize(url) +
            ";var __b=" + JsonSerializer.Serialize(body) + ";" +
            ArkContactFetchScript + "})();";
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var early = await core.ExecuteScriptAsync(script);
            if ((early is null || early == "null") && !receipt.Task.IsCompleted)
                return (false, "", "script-failed");
            string response;
            try
            {
                response = await receipt.Task.WaitAsync(
                    TimeSpan.FromMilliseconds(timeoutMs), cancellationToken);
            }
            catch (TimeoutException) { return (false, "", "timeout"); }
            catch (OperationCanceledException) { return (false, "", "cancelled"); }
            return response.StartsWith(FetchReceiptBroker.ErrorMarker, StringComparison.Ordinal)
                ? (false, "", response[FetchReceiptBroker.ErrorMarker.Length..])
                : (true, response, "");
        }
        catch (OperationCanceledException) { return (false, "", "cancelled"); }
        catch { return (false, "", "script-failed"); }
        finally { _fetchReceipts.TryRemove(receipt.Id); }
    }

    /// <summary>
    /// Turns a script result into a .NET string: a raw value of a quoted "BUYER_READY" gives
    /// BUYER_READY, empty or null gives null, and non-JSON input falls back to trimming quotes.
    /// </summary>
    static string? DecodeJsString(string? raw)
    {
        if (string.IsNullOrEmpty(raw) || raw == "null") return null;
        try { return JsonSerializer.Deserialize<string>(raw); }
        catch { return raw.Trim('"'); }
    }

    /// <summary>
    /// Set by the detail reader on a 401, a 429 or a login redirect so the owner can stop the run
    /// with a message; cleared when a new run starts.
    /// </summary>
    internal string? BuyerDetailStopReason { get; private set; }

    /// <summary>
    /// Record equality compares the three JSON strings and the flag, so the polling loop can spot
    /// two identical consecutive reads.
    /// </summary>
    sealed record DetailSnapshot(string? CoreJson, string? FansJson, string? SalesJson,
        bool AllPanelsPresent);

    /// <summary>
    /// Target of the page's snapshot JSON, read case-insensitively; the page names its timestamp
    /// ts.
    /// </summary>
    sealed class CapturedBuyerRequest
    {
        public string Url { get; set; } = "";
        public string Method { get; set; } = "GET";
        public string? Body { get; set; }
        public string? ContentType { get; set; }
        public string Scope { get; set; } = "";
        [JsonPropertyName("ts")]
        public string? Timestamp { get; set; }
    }

    /// <summary>
    /// Returns null when the buyer cannot be read or the page yields no metrics, and throws
    /// OperationCanceledException when the caller cancels or the square's scope is lost. The buyer
    /// id must be exactly 24 hex digits and the name non-blank.
    /// </summary>
    internal async Task<QianfanBuyerDetail?> ReadBuyerDetailAsync(
        BuyerItem buyer, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (AppStorage.IsSafeSmoke || _detailCancellation is not null ||
            !IsHandleCreated || IsDisposed || string.IsNullOrWhiteSpace(buyer.DarenId) ||
            buyer.DarenId.Length != 24 || !buyer.DarenId.All(Uri.IsHexDigit) ||
            string.IsNullOrWhiteSpace(buyer.Name))
            return null;
        // A missing scope throws rather than returning null, so the caller treats it as a lost
        // scope and not as an unreadable buyer.
        var scope = _activeBuyerScope;
        if (scope is null || _web.CoreWebView2 is not { } square)
            throw new OperationCanceledException();
        var target = BuyerEndpointPolicy.ArkUrl($"{BuyerDetailPath}{buyer.DarenId}");
        var expectedName = JsonSerializer.Serialize(buyer.Name);
        // Produces a call expression: the read function applied to the JSON-encoded target URL and
        // expected name.
        var reader = DetailReadScript + "(" + JsonSerializer.Serialize(target) + "," + expectedName + ")";
        var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            // The 12-second budget covers creating the hidden browser, navigating and polling; the
            // poll loop itself gives up at 9 seconds.
            deadline.CancelAfter(TimeSpan.FromSeconds(12));
            _detailCancellation = deadline;
            CoreWebView2? browser = null;
            try
            {
                // Load the detail page in a hidden browser instead of
                // navigating the visible buyer square away from the user.
                await RequireCurrentDetailScopeAsync(square, scope, deadline.Token);
                browser = await GetBuyerDetailBrowserAsync(square, deadline.Token);
                await RequireCurrentDetailScopeAsync(square, scope, deadline.Token);
                var loaded = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                ulong? navigationId = null;
                var navigationRejected = false;
                // Any navigation other than the exact target is cancelled and ends the wait with
                // false. A login URL seen after the target navigation has started marks the
                // session as expired.
                void OnNavigationStarting(object? _, CoreWebView2NavigationStartingEventArgs e)
                {
                    if (!IsExpectedBuyerDetailUrl(e.Uri, target))
                    {
                        e.Cancel = true;
                        navigationRejected = true;
                        if (navigationId is not null && IsBuyerDetailLoginUrl(e.Uri) &&
                            BuyerDetailStopReason is null)
                            BuyerDetailStopReason = BuyerDetailSessionExpired;
                        loaded.TrySetResult(false);
                        return;
                    }
                    // Only the first accepted navigation id is kept; later completions with other
                    // ids are ignored.
                    navigationId ??= e.NavigationId;
                }
                // Success requires IsSuccess and a status of 0 or 200 to 399; a 401 or a 429 also
                // records a stop reason.
                void OnNavigationCompleted(object? _, CoreWebView2NavigationCompletedEventArgs e)
                {
                    if (e.NavigationId != navigationId) return;
                    if (e.HttpStatusCode == 401 && BuyerDetailStopReason is null)
                        BuyerDetailStopReason = BuyerDetailSessionExpired;
                    if (e.HttpStatusCode == 429 && BuyerDetailStopReason is null)
                        BuyerDetailStopReason = BuyerDetailRateLimit;
                    loaded.TrySetResult(e.IsSuccess &&
                        e.HttpStatusCode is 0 or >= 200 and < 400);
                }
                // A 429 on any trusted collection resource cancels the whole read at once instead
                // of waiting out the deadline.
                void OnResponseReceived(object? _, CoreWebView2WebResourceResponseReceivedEventArgs e)
                {
                    if (e.Response.StatusCode != 429 || !BuyerEndpointPolicy.IsTrustedCollectionPageSource(e.Request.Uri)) return;
                    if (BuyerDetailStopReason is null) BuyerDetailStopReason = BuyerDetailRateLimit;
                    deadline.Cancel();
                }
                browser.NavigationStarting += OnNavigationStarting;
                browser.NavigationCompleted += OnNavigationCompleted;
                browser.WebResourceResponseReceived += OnResponseReceived;
                try
                {
                var stopwatch = Stopwatch.StartNew();
                browser.Navigate(target);
                // A rejected or failed load returns null; the deadline turns a missing completion
                // into cancellation.
                if (!await loaded.Task.WaitAsync(deadline.Token)) return null;
                DetailSnapshot? final = null, previous = null;
                // Polls every 200 ms until two consecutive reads are equal with all panels
                // present, or 9 seconds pass. For example, reads at 0 ms (partial), 200 ms
                // (complete A) and 400 ms (complete A) break after the third.
                while (!navigationRejected &&
                       IsExpectedBuyerDetailUrl(browser.Source, target))
                {
                    var raw = await browser.ExecuteScriptAsync(reader).WaitAsync(deadline.Token);
                    final = JsonSerializer.Deserialize<DetailSnapshot>(raw);
                    if ((final?.AllPanelsPresent == true && final == previous) ||
                        stopwatch.Elapsed >= TimeSpan.FromSeconds(9)) break;
                    previous = final;
                    await Task.Delay(200, deadline.Token);
                }
                // The last snapshot is used even after a 9-second break, but only if it still
                // belongs to the target page and has at least one metric group.
                if (navigationRejected ||
                    final is null || !IsExpectedBuyerDetailUrl(browser.Source, target) ||
                    (final.CoreJson is null && final.FansJson is null && final.SalesJson is null))
                    return null;
                // The square's scope is checked again after polling so metrics are not returned
                // for a run whose list has changed.
                await RequireCurrentDetailScopeAsync(square, scope, deadline.Token);
                deadline.Token.ThrowIfCancellationRequested();
                if (navigationRejected ||
                    !IsExpectedBuyerDetailUrl(browser.Source, target)) return null;
                // 只探查一次详情页头像区域的图片结构，并写入诊断文件。
                if (!_detailAvatarProbed)
                {
                    _detailAvatarProbed = true;
                    try
                    {
                        var probed = await browser.ExecuteScriptAsync(
                            DetailAvatarProbeScript).WaitAsync(deadline.Token);
                        WriteDiagnosticJson("xhs-detail-avatar-shape.json", probed);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException) { }
                }
                return new(DateTimeOffset.UtcNow.ToString("O"), final.CoreJson, final.FansJson, final.SalesJson);
                }
                finally
                {
                    browser.NavigationStarting -= OnNavigationStarting;
                    browser.NavigationCompleted -= OnNavigationCompleted;
                    browser.WebResourceResponseReceived -= OnResponseReceived;
                }
            }
            catch (OperationCanceledException) when (deadline.IsCancellationRequested &&
                !token.IsCancellationRequested && _activeBuyerScope == scope)
            { return null; }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or
                System.InvalidOperationException or System.Text.Json.JsonException or ArgumentException)
            {
                token.ThrowIfCancellationRequested();
                if (_activeBuyerScope != scope) throw new OperationCanceledException();
                return null;
            }
            finally
            {
                // Clears the running-read marker so the next buyer can start, and stops any load
                // still in progress in the hidden browser.
                _detailCancellation = null;
                try { browser?.Stop(); }
                catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or
                    System.InvalidOperationException) { }
            }
        }
        finally { deadline.Dispose(); }
    }
    /// <summary>
    /// Throws OperationCanceledException unless the stored scope, the absence of navigation, the
    /// square page and the scope reported by the page itself all agree, both before and after the
    /// script call.
    /// </summary>
    async Task RequireCurrentDetailScopeAsync(
        CoreWebView2 square, string scope, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (_activeBuyerScope != scope || _navigationId is not null ||
            !BuyerEndpointPolicy.IsBuyerSquarePage(square.Source))
            throw new OperationCanceledException();
        var currentScope = DecodeJsString(await square.ExecuteScriptAsync(
            "typeof window.__darenGetBuyerRequest === 'function' ? window.__darenGetBuyerRequest()?.scope ?? null : null")
            .WaitAsync(token));
        if (currentScope != scope || _activeBuyerScope != scope || _navigationId is not null ||
            !BuyerEndpointPolicy.IsBuyerSquarePage(square.Source))
            throw new OperationCanceledException();
    }
    /// <summary>
    /// Reuses the hidden browser when its core exists. Otherwise it creates one on the square's
    /// environment with the same profile name and private mode, so it shares the square's session.
    /// </summary>
    async Task<CoreWebView2> GetBuyerDetailBrowserAsync(
        CoreWebView2 square, CancellationToken token)
    {
        if (_detailBrowser?.CoreWebView2 is { } current) return current;
        var browser = new WebView2 { Size = new(1060, 820), Visible = false, TabStop = false };
        _detailBrowser = browser;
        Controls.Add(browser);
        try
        {
            // Reading Handle forces the window handle to exist, since the hidden control would not
            // otherwise create one.
            _ = browser.Handle;
            var environment = square.Environment;
            var options = environment.CreateCoreWebView2ControllerOptions();
            options.ProfileName = square.Profile.ProfileName;
            options.IsInPrivateModeEnabled = square.Profile.IsInPrivateModeEnabled;
            await browser.EnsureCoreWebView2Async(environment, options).WaitAsync(token);
            var detail = browser.CoreWebView2 ?? throw new InvalidOperationException();
            // Dialogs, host objects and web messages are turned off, and new windows, downloads
            // and external schemes are refused, so the hidden page can only render.
            detail.Settings.AreDefaultScriptDialogsEnabled = false;
            detail.Settings.AreHostObjectsAllowed = false;
            detail.Settings.IsWebMessageEnabled = false;
            detail.NewWindowRequested += (_, e) => e.Handled = true;
            detail.DownloadStarting += (_, e) => e.Cancel = true;
            detail.LaunchingExternalUriScheme += (_, e) => e.Cancel = true;
            foreach (var context in new[]
            {
                CoreWebView2WebResourceContext.Image,
                CoreWebView2WebResourceContext.Media,
                CoreWebView2WebResourceContext.Font
            }) detail.AddWebResourceRequestedFilter("*", context);
            // Images, media and fonts are answered with an empty 204 response, so detail pages
            // load without fetching them.
            detail.WebResourceRequested += (_, e) =>
            {
                if (e.ResourceContext is
                    CoreWebView2WebResourceContext.Image or
                    CoreWebView2WebResourceContext.Media or
                    CoreWebView2WebResourceContext.Font)
                    e.Response = environment.CreateWebResourceResponse(null, 204, "No Content", "");
            };
            return detail;
        }
        catch
        {
            browser.Dispose();
            _detailBrowser = null;
            throw;
        }
    }
    /// <summary>
    /// Cancels any running detail read before disposing the browser it uses.
    /// </summary>
    void CloseBuyerDetailBrowser()
    {
        _detailCancellation?.Cancel();
        _detailBrowser?.Dispose();
        _detailBrowser = null;
    }
    /// <summary>
    /// Accepts only HTTPS on the expected host and default port with no user info, and requires the
    /// absolute URI to equal the target exactly, so any extra query or fragment is rejected.
    /// </summary>
    static bool IsExpectedBuyerDetailUrl(string? value, string expected)
        => Uri.TryCreate(value, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps &&
           u.Host.Equals("ark.xiaohongshu.com", StringComparison.OrdinalIgnoreCase) && u.IsDefaultPort &&
           string.IsNullOrEmpty(u.UserInfo) && u.AbsoluteUri.Equals(expected, StringComparison.Ordinal);
    /// <summary>
    /// Matches the two login pages, each on its own host and path, under the same HTTPS,
    /// default-port and no-user-info rules.
    /// </summary>
    static bool IsBuyerDetailLoginUrl(string? value)
        => Uri.TryCreate(value, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps &&
           u.IsDefaultPort && string.IsNullOrEmpty(u.UserInfo) && (
           u.Host.Equals("customer.xiaohongshu.com", StringComparison.OrdinalIgnoreCase) &&
               u.AbsolutePath == "/login" ||
           u.Host.Equals("ark.xiaohongshu.com", StringComparison.OrdinalIgnoreCase) &&
               u.AbsolutePath == "/merchant/login");
    internal static void WriteDiagnostic(string name, object value)
        => WriteDiagnosticJson(name, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
    /// <summary>
    /// Writes the JSON to a named file under the app's diagnostics folder, replacing any earlier
    /// file of that name; any I/O error is swallowed.
    /// </summary>
    static void WriteDiagnosticJson(string name, string json)
    {
        try
        {
            var directory = Path.Combine(AppStorage.Root, "diagnostics");
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, name), json);
        }
        catch { }
    }
}
