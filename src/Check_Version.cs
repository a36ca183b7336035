/*
 * Runs a startup version check before the login flow begins. It holds the network block, waits for
 * scene texts to load, reads the local client version and asset versions from StreamingAssets,
 * and, when a network is available, asks the server for the program's current client version. A
 * mismatch either launches the external updater at once or asks the user first, depending on
 * auto_Update. Both the offline path and the normal path end by releasing the block and calling
 * manager_Login.Set_Start. AssetCheck compares per-asset versions with the server, downloads
 * changed assets, and rewrites the local asset version file only when every download succeeded.
 */
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using System.IO;
using LitJson;
using System.Xml.Linq;
using Allavex.CodingBlock;

namespace Allavex
{
    public class Check_Version : MonoBehaviour
    {
        /// <summary>
        /// programName and aPI_Version are spliced into both request URLs; for example aPI_Version
        /// "2" and programName "P" give ".../api/v2/programs/P".
        /// </summary>
        public string programName;
        public string aPI_Version;
        /// <summary>
        /// Sent with clientKey as the clientId and clientSecretKey headers on every web request
        /// made here.
        /// </summary>
        private string clientID = "YOUR_CLIENT_ID";
        private string clientKey = "YOUR_CLIENT_SECRET_KEY";

        //URL
        private string VERSION_GET_URL;

        //텍스트
        public Text clientVersionTXT;
        public Text debugTXT;

        //버전 체크
        private string dB_AssetVersion = "0";
        /// <summary>
        /// First line of Version.csv, or "-1" when that file is missing; it is compared as a plain
        /// string with the server version.
        /// </summary>
        private string c_VersionTXT;
        /// <summary>
        /// First line of AssetsVersion.csv, or "-1" when that file is missing; AssetCheck compares
        /// it with the server's versionTotal.
        /// </summary>
        private string local_AssetVersion = "0";

        //버전 정보 리스트
        List<string> a_VersionTXTs;
        /// <summary>
        /// Filled in server order from assetList. AssetCheck pairs entry i with a_VersionTXTs[i],
        /// so the server list and the local file must name assets in the same order.
        /// </summary>
        List<Version_Info> v_Info;
        private struct Version_Info
        {
            public string target_Name;
            public string target_Version;
            public string downURL;
            public string savePath;
        }

        /// <summary>
        /// When true, a version mismatch launches the updater without asking the user.
        /// </summary>
        [SerializeField] private bool auto_Update;
        public Canvas popup;

        /// <summary>
        /// Looked up in the folder that contains the data folder, not inside it.
        /// </summary>
        string updater_Name = "Updater.exe";

        /// <summary>
        /// isWait is cleared by either popup button, isUpdate is set only by the Yes button, and
        /// isDownFail is set by any failed download to keep the version file from being rewritten.
        /// </summary>
        bool isWait = true;
        bool isUpdate = false;
        bool isDownFail = false;

        //테스트
        [Space(16f)]
        [SerializeField] private GP_Manager_Lobby manager_Login;
        #region Custom Method
        public void Updater_Set()
        {
            // Strips the last path segment from dataPath, so a data folder at ".../Game/Game_Data"
            // gives ".../Game/Updater.exe".
            string updater_Target = Path.Combine(Application.dataPath.Remove(Application.dataPath.LastIndexOf('/')), updater_Name);
            Debug.Log(updater_Target);
            if(File.Exists(updater_Target))
            {
                // Starts the updater as a separate process and does not wait for it; this
                // component carries on with its own flow.
                System.Diagnostics.Process.Start(updater_Target);
            }
            else
            {
                Debug.Log("Updater Not Found");
            }
        }
        #endregion
        #region System Method
        IEnumerator Start()
        {
            // The block stays on for the whole check and is released on both the offline path and
            // the normal path.
            GP_PopupManager.Instance.Set_NetworkBlock(true);
            // Polls every fixed step until the scene text manager reports its texts loaded, before
            // any text or popup is shown.
            while (!GP_Manager_SceneText.Inn.Get_TextLoadState())
            {
                yield return new WaitForFixedUpdate();
            }

            // With no reachable network, all version checks are skipped and login starts straight
            // away.
            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                GP_PopupManager.Instance.Set_NetworkBlock(false);
                manager_Login.Set_Start();
                yield break;
            }

            yield return new WaitForEndOfFrame();
            //에셋 체크
            VERSION_GET_URL = "https://api.portal.example/api/v" + aPI_Version + "/programs/" + programName + "/assets";

            if (debugTXT != null)
            {
                debugTXT.text = "로컬 클라이언트 정보를 읽어오는 중...";
            }
            yield return new WaitForFixedUpdate();
            // Both lists are recreated on each Start, so a rerun does not add to entries left over
            // from an earlier run.
            a_VersionTXTs = new List<string>();
            v_Info = new List<Version_Info>();

            string localAsset = Path.Combine(Application.streamingAssetsPath, "Version.csv");
            if (File.Exists(localAsset))
            {
                using (StreamReader localReader_Version = new StreamReader(localAsset))
                {
                    // Only the first line is read as the client version; any later lines are
                    // ignored.
                    c_VersionTXT = localReader_Version.ReadLine();
                }
            }
            else
            {
                // "-1" marks a missing file; because it will not match a real server version, the
                // update prompt or auto update follows.
                c_VersionTXT = "-1";
            }

            string dbAsset = Path.Combine(Application.streamingAssetsPath, "AssetsVersion.csv");
            if (File.Exists(dbAsset))
            {
                using (StreamReader localReader_Version = new StreamReader(dbAsset))
                {
                    local_AssetVersion = localReader_Version.ReadLine();
                    // Each line after the first is one asset version, kept in file order for index
                    // matching in AssetCheck.
                    while (!localReader_Version.EndOfStream)
                    {
                        a_VersionTXTs.Add(localReader_Version.ReadLine());
                    }
                }
            }
            else
            {
                local_AssetVersion = "-1";
            }

            if (clientVersionTXT != null)
            {
                clientVersionTXT.text = c_VersionTXT;
            }

            // The version check runs only when a network interface is up; otherwise login starts
            // with the locally read versions.
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                // Waits for the whole check, including the user's popup answer, before login
                // starts.
                yield return StartCoroutine(Client_Version_Check());
            }

            if (debugTXT != null) debugTXT.gameObject.SetActive(false);
            GP_PopupManager.Instance.Set_NetworkBlock(false);
            manager_Login.Set_Start();
        }
        IEnumerator Client_Version_Check()
        {
            string url = "https://api.portal.example/api/v" + aPI_Version + "/programs/" + programName;
            Debug.Log(url);
            using (UnityWebRequest uWR = UnityWebRequest.Get(url))
            {
                uWR.SetRequestHeader("clientId", clientID);
                uWR.SetRequestHeader("clientSecretKey", clientKey);

                yield return uWR.SendWebRequest();
                // On a request error nothing is shown, and Start goes on to the login flow.
                if (uWR.error == null)
                {
                    JsonData jsDatas = JsonMapper.ToObject(uWR.downloadHandler.text);
                    // Uses only the first versions entry of the first programInfo entry as the
                    // current client version.
                    string result_ClientCheck = jsDatas["data"]["programInfo"][0]["versions"][0]["version"].ToString();

                    Debug.Log(result_ClientCheck + " / " + c_VersionTXT);
                    // Any difference counts as an update, not only a newer server version; "1.0.2"
                    // against local "1.0.10" still prompts.
                    if (string.Compare(result_ClientCheck, c_VersionTXT) != 0)
                    {
                        Debug.Log("업데이터를 실행해주세요.");
                        if (auto_Update)
                        {
                            if (popup != null)
                            {
                                popup.gameObject.SetActive(true);
                                // info1 and info2 point to the same Text, so both lines are
                                // appended to one label, giving e.g. "Local: 1.0.1\nDB: 1.0.2"
                                // after the text it already holds.
                                Text info1 = popup.transform.GetChild(0).GetChild(0).GetComponent<Text>();
                                info1.text += "Local: " + c_VersionTXT + "\n";

                                Text info2 = popup.transform.GetChild(0).GetChild(0).GetComponent<Text>();
                                info2.text += "DB: " + result_ClientCheck;
                            }

                            //업데이터 실행
                            Updater_Set();
                        }
                        else
                        {
                            // The Yes callback sets isWait false and isUpdate true; the No
                            // callback only sets isWait false.
                            GP_PopupManager.Instance.ResultPopupShow("DectectUpdate", "Yes", "No", () =>
                            {
                                isWait = false;
                                isUpdate = true;
                            }, () =>
                            {
                                isWait = false;
                            }, false);

                            // Polls each fixed step until either popup button clears isWait.
                            while (isWait)
                            {
                                yield return new WaitForFixedUpdate();
                            }
                            if (isUpdate)
                            {
                                //업데이터 실행
                                Updater_Set();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fetches the server asset list, and when the overall version differs from the local one,
        /// downloads each asset whose version differs by index or that the local file does not
        /// list. It then replaces AssetsVersion.csv.
        /// </summary>
        IEnumerator AssetCheck()
        {
            if (debugTXT != null) debugTXT.text = "에셋번들 버전을 확인하는 중...";
            yield return new WaitForFixedUpdate();
            using (UnityWebRequest uWR = UnityWebRequest.Get(VERSION_GET_URL))
            {
                uWR.SetRequestHeader("clientId", clientID);
                uWR.SetRequestHeader("clientSecretKey", clientKey);

                yield return uWR.SendWebRequest();
                // On error the response body is logged and v_Info gains no entries from this
                // request.
                if (uWR.error != null)
                {
                    Debug.LogError(uWR.downloadHandler.text);
                }
                else
                {
                    JsonData jsDatas = JsonMapper.ToObject(uWR.downloadHandler.text);
                    JsonData jsData_assetList = jsDatas["assetList"];

                    // versionTotal is the overall asset version that is compared with the first
                    // line of the local file.
                    dB_AssetVersion = jsDatas["versionTotal"].ToString();

                    for (int i = 0; i < jsData_assetList.Count; ++i)
                    {
                        JsonData _data = jsData_assetList[i];
                        Version_Info _version_Info = new Version_Info();

                        _version_Info.target_Name = _data["assetName"].ToString();
                        _version_Info.target_Version = _data["version"].ToString();
                        _version_Info.savePath = _data["assetSaveUrl"].ToString();
                        _version_Info.downURL = _data["assetFileUrl"].ToString();
                        v_Info.Add(_version_Info);
                    }
                }
            }

            // Plain string inequality; equal overall versions skip every per-asset comparison.
            if (dB_AssetVersion != local_AssetVersion)
            {
                if (debugTXT != null) debugTXT.text = "에셋번들 다운로드중...";
                yield return new WaitForFixedUpdate();
                for (int i = 0; i < v_Info.Count; ++i)
                {
                    // Assets beyond the local list's length have no recorded version and are
                    // always downloaded. With 3 local versions and 5 server assets, entries 0 to 2
                    // download only when their versions differ, and entries 3 and 4 always
                    // download.
                    if (a_VersionTXTs.Count > i)
                    {
                        if (v_Info[i].target_Version != a_VersionTXTs[i])
                        {
                            // savePath is joined by plain concatenation, so assetSaveUrl must
                            // start with a path separator; downloads run one at a time.
                            yield return StartCoroutine(Download_Assets(v_Info[i].downURL, Application.streamingAssetsPath + v_Info[i].savePath));
                        }
                    }
                    else
                    {
                        yield return StartCoroutine(Download_Assets(v_Info[i].downURL, Application.streamingAssetsPath + v_Info[i].savePath));
                    }
                }

                //받지 못한 에셋이 있으면 버전 파일을 갱신하지 않음
                if (isDownFail) yield break;

                // Reached only when no download failed; the fresh version file then records the
                // versions just fetched.
                using (WWW www = new WWW("https://storage.portal.example/Asset/AssetsVersion.csv"))
                {
                    yield return www;
                    if (www.error != null)
                    {
                        Debug.LogError(www.error);
                    }
                    else
                    {
                        // FileMode.Create truncates any existing file before the downloaded bytes
                        // are written.
                        FileStream stream_Save = new FileStream(Path.Combine(Application.streamingAssetsPath, "AssetsVersion.csv"), FileMode.Create);
                        stream_Save.Write(www.bytes, 0, www.bytesDownloaded);
                        stream_Save.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Downloads one asset and replaces the file at savePath. A failure is logged and sets
        /// isDownFail, and the loop in AssetCheck still tries the remaining assets. The parent
        /// folder must already exist, because FileStream does not create folders.
        /// </summary>
        IEnumerator Download_Assets(string url, string savePath)
        {
            using (WWW www = new WWW(url))
            {
                yield return www;
                if (www.error != null)
                {
                    Debug.LogError(www.error);
                    isDownFail = true;
                }
                else
                {
                    //파일이 이미 있을 경우 삭제 처리
                    if (File.Exists(savePath))
                    {
                        File.Delete(savePath);
                    }
                    FileStream stream_Save = new FileStream(savePath, FileMode.Create);
                    stream_Save.Write(www.bytes, 0, www.bytesDownloaded);
                    stream_Save.Close();
                }
            }
        }
        #endregion
    }
}
