/*
 * Talks to an authentication server through UnityWebRequest coroutines to log a member in, check
 * licences, log out, and upload or fetch stage progress. Login posts credentials and hands the
 * JSON body and Set-Cookie header to ParsingJson, which replaces GP_ProgramManager.Instance.user.
 * Unless check_Licence is off, it then chains into Get_Licence, whose reply ParsingJson also
 * interprets. Failures go to the ERROR branch of ParsingJson, which maps the server's
 * alert_message to a popup key. The popup manager's network block is raised when login starts and
 * lowered where the chain finishes: directly on success or plain failures, or in the callback of
 * an error popup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using LitJson;
using Allavex.CodingBlock;

namespace Allavex
{
    /// <summary>
    /// Member state filled by ParsingJson. SINGLE-scope licences append to licence, isExpaired and
    /// expairedDate together, while ALL-scope licences append to the first two only.
    /// </summary>
    [Serializable]
    public class User
    {
        public Dictionary<string, string> session;

        public string memberSeq;
        public string name;
        public string email;
        public string nickname;

        public string credit;

        public List<string> licence = new List<string>();
        public List<string> isExpaired = new List<string>();
        public List<string> expairedDate = new List<string>();
        /// <summary>
        /// Stores the value under the fixed key globe_sid and replaces any earlier dictionary;
        /// GetSessionID throws if this was never called, because session is then null.
        /// </summary>
        public void SetSessionID(string sessionID)
        {
            this.session = new Dictionary<string, string>();
            this.session.Add("globe_sid", sessionID);
        }

        public string GetSessionID()
        {
            return this.session["globe_sid"];
        }
    }

    public class GP_Manager_Network : MonoBehaviour
    {
        private static GP_Manager_Network instance;
        /// <summary>
        /// Looks up the scene instance on first access and caches it; returns null while no
        /// GP_Manager_Network exists in the scene.
        /// </summary>
        public static GP_Manager_Network Inn
        {
            get
            {
                if (instance == null)
                {
                    instance = GameObject.FindAnyObjectByType<GP_Manager_Network>();
                }
                return instance;
            }
        }

        private string AuthServerUri = "https://auth.platform.example/api/v1.1/sessions";

        private string clientID = "YOUR_CLIENT_ID";
        private string clientKey = "YOUR_CLIENT_SECRET_KEY";

        /// <summary>
        /// Selects the branch ParsingJson takes; ERROR also drives the failure popups.
        /// </summary>
        public enum NETWORKTYPE
        {
            ERROR = -1, 
            LOGIN = 0,
            GET_LICENCE = 1,
        }

        /// <summary>
        /// When false, a successful login completes without requesting licences.
        /// </summary>
        [SerializeField] private bool check_Licence = true;

        public IEnumerator Login(string email, string password, UnityEngine.Events.UnityAction _callback)
        {
            // Returns before the network block is raised, so nothing needs lowering on this path.
            if(Application.internetReachability == NetworkReachability.NotReachable)
            {
                GP_PopupManager.Instance.ConfirmPopupShow("NoInternet", "", "Ok", null, null, true);
                yield break;
            }

            GP_PopupManager.Instance.Set_NetworkBlock(true);
            WWWForm form = new WWWForm();
            form.AddField("member_id", email);
            form.AddField("member_password", password);
            form.AddField("auto_login", "N");

            using (UnityWebRequest loginRequest = UnityWebRequest.Post(AuthServerUri, form))
            {
                loginRequest.SendWebRequest();
                // Polls at each frame end until the request finishes.
                while (!loginRequest.isDone)
                    yield return new WaitForEndOfFrame();

                if(loginRequest.result == UnityWebRequest.Result.ProtocolError || loginRequest.result == UnityWebRequest.Result.ConnectionError)
                {
                    // Only a body containing a brace goes to the JSON ERROR branch; plain-text or
                    // empty error bodies get the generic popup.
                    if (loginRequest.downloadHandler.text.Contains("{"))
                    {
                        this.ParsingJson(loginRequest.downloadHandler.text, NETWORKTYPE.ERROR, () =>
                        {
                            GP_PopupManager.Instance.Set_NetworkBlock(false);
                        });
                    }
                    else
                    {
                        GP_PopupManager.Instance.Set_NetworkBlock(false);
                        GP_PopupManager.Instance.ConfirmPopupShow("errortryagain", "", "Ok", null, null, true);
                    }
                }
                else
                {
                    // A missing Set-Cookie header is only logged, and ParsingJson then leaves the
                    // new user without a session.
                    string cookie = loginRequest.GetResponseHeader("Set-Cookie");
                    if (string.IsNullOrEmpty(cookie))
                    {
                        Debug.Log("세션값 받아오지 못함.");
                    }

                    this.ParsingJson(loginRequest.downloadHandler.text, NETWORKTYPE.LOGIN, null, false, cookie);

                    // Set after ParsingJson because the LOGIN branch replaces the user object,
                    // which would drop an email set earlier; Get_Licence later reads this email
                    // and the memberSeq that parse filled in.
                    GP_ProgramManager.Instance.user.email = email;
                    if (check_Licence)
                    {
                        // Login asks for the "educare" type first; Get_Licence and ParsingJson
                        // fall back to "coding" on failure, and _callback runs only once a licence
                        // is found.
                        yield return StartCoroutine(this.Get_Licence(email: email, _callback: _callback, _licenceType: "educare"));
                    }
                    else
                    {
                        GP_PopupManager.Instance.Set_NetworkBlock(false);
                        _callback?.Invoke();
                    }
                }

            }
        }

        public void Call_GetLicence(string email, UnityEngine.Events.UnityAction _callback, string _licenceType = "coding")
        {
            StartCoroutine(this.Get_Licence(email: email, _callback: _callback, _licenceType: _licenceType));
        }

        /// <summary>
        /// Queries the ACTIVE licences of the current memberSeq, sending the client credentials as
        /// headers. A failed request for any type other than "coding" retries once as "coding", and
        /// a failed "coding" request shows the error popup.
        /// </summary>
        private IEnumerator Get_Licence(string email, UnityEngine.Events.UnityAction _callback, string _licenceType = "coding")
        {
            using (UnityWebRequest licenceRequest = UnityWebRequest.Get($"https://auth.platform.example/api/v1.1/licenses?member_idx={GP_ProgramManager.Instance.user.memberSeq}&status=ACTIVE"))
            {
                licenceRequest.SetRequestHeader("clientId", this.clientID);
                licenceRequest.SetRequestHeader("clientSecretKey", this.clientKey);

                yield return licenceRequest.SendWebRequest();

                if(licenceRequest.result == UnityWebRequest.Result.ProtocolError || licenceRequest.result == UnityWebRequest.Result.ConnectionError)
                {
                    if (string.Compare(_licenceType, "coding") == 0)
                    {
                        this.ParsingJson(licenceRequest.downloadHandler.text, NETWORKTYPE.ERROR, () =>
                        {
                            GP_PopupManager.Instance.Set_NetworkBlock(false);
                        });
                    }
                    else
                    {
                        this.Call_GetLicence(email, _callback, "coding");
                    }
                }
                else
                {
                    ParsingJson(licenceRequest.downloadHandler.text, NETWORKTYPE.GET_LICENCE, _callback, false, "", _licenceType);
                }
            }
        }

        /// <summary>
        /// Parses _text into a LitJson tree before branching, so every branch expects a JSON body;
        /// _cookie matters only to LOGIN and _licenseType only to GET_LICENCE.
        /// </summary>
        public void ParsingJson(string _text, NETWORKTYPE _type, UnityEngine.Events.UnityAction _callback = null, bool _isAllContent = false, string _cookie = "", string _licenseType = "coding")
        {
            JsonData jsonData = JsonMapper.ToObject(_text);

            switch (_type)
            {
                case NETWORKTYPE.LOGIN:
                    User _user = new User();
                    // Any body containing "_id" (which "member_idx" also matches) is read as
                    // data.member; otherwise the new user keeps a null memberSeq and name.
                    if (_text.Contains("_id"))
                    {
                        JsonData data = jsonData["data"]["member"];

                        JsonData _memberSeq = data["member_idx"];
                        // ToJson followed by stripping quotes accepts both number and string
                        // forms: 42 stays 42, and "42" also becomes 42.
                        _user.memberSeq = _memberSeq.ToJson();
                        _user.memberSeq = _user.memberSeq.Replace("\"", "");

                        _user.name = data["member_name"].ToString();
                    }
                    if (!string.IsNullOrEmpty(_cookie))
                    {
                        // Keeps only the first cookie part, name included: "globe_sid=abc; path=/"
                        // stores "globe_sid=abc".
                        string[] sessionIDs = _cookie.Split(';');
                        _user.SetSessionID(sessionIDs[0]);
                    }
                    // Replaces the whole user, discarding licence lists and email from any earlier
                    // login.
                    GP_ProgramManager.Instance.user = _user;
                    _callback?.Invoke();
                    break;

                case NETWORKTYPE.GET_LICENCE:
                    JsonData data2 = jsonData["data"];
                    bool has = false;
                    for (int i = 0; i < data2.Count; i++)
                    {
                        string _scope = data2[i]["license_scope"].ToString();
                        string _liceneType = data2[i]["license_type"].ToString();

                        string isExp = "False";
                        
                        // RoundtripKind keeps the zone given in the end date; the licence counts
                        // as expired once the current UTC time is past it.
                        DateTime date = DateTime.Parse(data2[i]["license_end_date"].ToString(), null, System.Globalization.DateTimeStyles.RoundtripKind);
                        if( DateTime.UtcNow  >  date)
                        {
                            isExp = "True";
                        }
                        
                        // A SINGLE licence is recorded only while unexpired, and only an unexpired
                        // "coding" licence ends the search as found; for other types the scan goes
                        // on.
                        if (string.Compare(_scope, "SINGLE") == 0)
                        {
                            JsonData license = null;
                            bool hasKey = true;
                            try
                            {
                                license = data2[i]["license_type"];
                            }
                            catch (Exception)
                            {
                                hasKey = false;
                            }
                            if (string.Compare(isExp, "False") == 0)
                            {
                                GP_ProgramManager.Instance.user.licence.Add(_liceneType);
                                GP_ProgramManager.Instance.user.isExpaired.Add(isExp);
                                GP_ProgramManager.Instance.user.expairedDate.Add(data2[i]["license_end_date"].ToString());
                            }
                            if (string.Compare(_liceneType, "coding") == 0 && string.Compare(isExp, "False") == 0)
                            {                                
                                has = true;
                                break;
                            }
                        }
                        else if (string.Compare(_scope, "ALL") == 0)
                        {
                            // An ALL-scope entry ends the search as found, storing its type and
                            // expiry flag but no end date.
                            GP_ProgramManager.Instance.user.licence.Add(_liceneType);
                            GP_ProgramManager.Instance.user.isExpaired.Add(isExp);
                            has = true;
                            break;
                        }
                    }
                    // If nothing was found, a non-coding pass starts a fresh "coding" request
                    // whose results append to the same lists. A "coding" pass re-parses this body
                    // as ERROR, so the popup depends on whatever alert_message it holds.
                    if (!has)
                    {
                        if (string.Compare(_licenseType, "coding") == 0)
                        {
                            this.ParsingJson(_text, NETWORKTYPE.ERROR, () =>
                            {
                                GP_PopupManager.Instance.Set_NetworkBlock(false);
                            });                            
                        }
                        else
                        {
                            this.Call_GetLicence(email: GP_ProgramManager.Instance.user.email, _callback: _callback, _licenceType: "coding");
                        }
                    }
                    else
                    {
                        GP_PopupManager.Instance.Set_NetworkBlock(false);
                        _callback?.Invoke();
                    }
                    break;

                case NETWORKTYPE.ERROR:
                    string _errorMessage = "";
                    string message = "";
                    try
                    {
                        _errorMessage = jsonData["alert_message"].ToString();
                        // Picks the popup key from the first matching substring of alert_message;
                        // an empty message, or one with the first substring, also starts a logout.
                        // If reading the key fails, the catch falls back to errortryagain.
                        if (string.IsNullOrEmpty(_errorMessage) || _errorMessage.Contains("라이"))
                        {
                            message = "Availableregisteringlicense";
                            this.Set_Logout(null);
                        }
                        else if (_errorMessage.Contains("일치하지"))
                        {
                            message = "emailPasswordNot";
                        }      
                        else if(_errorMessage.Contains("입력해주세요"))
                        {
                            message = "NoIDPW";
                        }
                        else
                        {
                            message = "errortryagain";
                        }
                    }
                    catch (Exception)
                    {
                        message = "errortryagain";
                    }

                    // Both popup buttons invoke _callback without a null check, so ERROR callers
                    // must pass one; every call shown here passes a lambda that lowers the network
                    // block.
                    GP_PopupManager.Instance.ConfirmPopupShow(message, "Cancle", "Ok", new System.Action(() => _callback.Invoke()), new System.Action(() => _callback.Invoke()), true);
                    break;

                default:
                    break;
            }
        }

        public void Set_Logout(UnityEngine.Events.UnityAction act)
        {
            StartCoroutine(Func_Logout(act));
        }

        /// <summary>
        /// Sends a DELETE to the sessions endpoint; on success the user is reset to an empty User,
        /// and act runs whether or not the request failed.
        /// </summary>
        private IEnumerator Func_Logout(UnityEngine.Events.UnityAction act)
        {
            using (UnityWebRequest uwr = UnityWebRequest.Delete("https://auth.platform-us.example/api/v1.1/sessions"))
            {
                uwr.SetRequestHeader("clientId", this.clientID);
                uwr.SetRequestHeader("clientSecretKey", this.clientKey);

                uwr.SendWebRequest();

                while (!uwr.isDone)
                    yield return new WaitForEndOfFrame();

                if (uwr.error == null)
                {
                    GP_ProgramManager.Instance.user = null;
                    GP_ProgramManager.Instance.user = new User();
                }
                else
                    Debug.Log(uwr.error);
                
                act?.Invoke();
            }
        }

        public void Set_ClearState(string nowStage, UnityEngine.Events.UnityAction act = null)
        {
            StartCoroutine(Func_ClearDataUpload(nowStage, act));
        }

        private IEnumerator Func_ClearDataUpload(string nowStage, UnityEngine.Events.UnityAction act)
        {
            int nextStage = 6;
            // Reads the stage from the last character of nowStage, which must be a digit. "Stage3"
            // gives result 3, next step 4 and startStageNum 3; "Stage6" through "Stage9" keep next
            // step at 6 and startStageNum at 5.
            int _result = int.Parse(nowStage[nowStage.Length - 1].ToString());


            if (_result < 6)
            {
                nextStage = _result + 1;
            }

            GP_ProgramManager.Instance.startStageNum = nextStage - 1;
            // With nowContents "abc" and result 3 the body reads step=abc_3 and
            // current_step=abc_4; the email and content ids are percent-encoded.
            string _method = string.Format("member_id={0}&content_id={1}&step={2}_{3}&result=success&current_step={4}_{5}",
                Uri.EscapeDataString(GP_ProgramManager.Instance.user.email), Uri.EscapeDataString(GP_ProgramManager.Instance.nowContents), Uri.EscapeDataString(GP_ProgramManager.Instance.nowContents), _result, Uri.EscapeDataString(GP_ProgramManager.Instance.nowContents), nextStage);
            
            using (UnityWebRequest uwr = UnityWebRequest.PostWwwForm("https://auth.platform.example/api/v1.1/coding/progress", _method))
            {
                uwr.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");

                yield return uwr.SendWebRequest();

                // act runs only on success; a failure is only logged with the response body.
                if (uwr.error == null)
                {
                    act?.Invoke();
                }
                else
                {
                    Debug.Log(uwr.error + "\n" + uwr.downloadHandler.text);
                }
            }
        }

        public void Get_ClearState(string contentsName, UnityEngine.Events.UnityAction act)
        {
            StartCoroutine(Func_GetClearState(contentsName, act));
        }

        private IEnumerator Func_GetClearState(string contentsName, UnityEngine.Events.UnityAction act)
        {
            string _method = "member_id=" + Uri.EscapeDataString(GP_ProgramManager.Instance.user.email) + "&content_id=" + Uri.EscapeDataString(contentsName);
            Debug.Log(_method);
            // The block is raised for this request and lowered as soon as any response arrives.
            GP_PopupManager.Instance.Set_NetworkBlock(true);
            using (UnityWebRequest uwr = UnityWebRequest.Get("https://auth.platform.example/api/v1.1/coding/progress?" + _method))
            {
                uwr.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");

                yield return uwr.SendWebRequest();
                GP_PopupManager.Instance.Set_NetworkBlock(false);
                if (uwr.error == null)
                {                    
                    JsonData data = JsonMapper.ToObject(uwr.downloadHandler.text);
                    string _result = "1";
                    // A missing current_step falls back to "1". Its last character gives the step,
                    // so "abc_4" sets startStageNum 3 and the fallback sets 0; a non-digit last
                    // character makes int.Parse throw.
                    try
                    {
                        _result = data["data"]["current_step"].ToString();
                    }
                    catch
                    {
                        _result = "1";
                    }
                    int _step = int.Parse(_result[_result.Length - 1].ToString());

                    GP_ProgramManager.Instance.startStageNum = _step - 1;
                    act?.Invoke();
                }
                else
                {
                    Debug.Log(uwr.downloadHandler.text);
                    // On failure progress restarts at stage index 0 and act is not invoked.
                    GP_ProgramManager.Instance.startStageNum = 0;
                    
                }
            }
        }
    }
}
