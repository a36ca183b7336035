/*
 * Asks the platform's credits endpoint for the current user's balance by member number, writes the
 * reply's data.credit onto the shared user object, and then runs the caller's callback.
 * Func_CreditCheck starts the request as a coroutine on this component, so the component's object
 * must be active. Func_GetMyCreditInfo only reads the cached fields and therefore shows the result
 * of the last successful fetch.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using LitJson;

namespace Allavex.CodingBlock
{
    public class GP_AICreditNetwork : MonoBehaviour
    {
        private static GP_AICreditNetwork instance;
        /// <summary>
        /// Found in the scene on first use and then cached; it stays null while no such component
        /// exists.
        /// </summary>
        public static GP_AICreditNetwork Inn
        {
            get
            {
                if (instance == null)
                {
                    instance = FindAnyObjectByType<GP_AICreditNetwork>();
                }
                return instance;
            }
        }

        private string CreditUri = "https://auth.platform.example/api/v1.1/credits";

        public void Func_CreditCheck(UnityAction act)
        {
            StartCoroutine(Func_GetCredit(act));
        }

        private IEnumerator Func_GetCredit(UnityAction act)
        {
            User user = GP_ProgramManager.Instance.user;
            using (UnityWebRequest uwr = UnityWebRequest.Get(CreditUri + "?member_idx=" + user.memberSeq))
            {
                yield return uwr.SendWebRequest();

                if (uwr.error == null)
                {
                    user.credit = JsonMapper.ToObject(uwr.downloadHandler.text)["data"]["credit"].ToString();
                }
                else
                {
                    Debug.Log(uwr.error);
                }
                // Called after a failed request too, with the previous credit left in place.
                act?.Invoke();
            }
        }

        /// <summary>
        /// 0 : 회원 번호, 1 : 보유 크레딧
        /// </summary>
        public string[] Func_GetMyCreditInfo()
        {
            User user = GP_ProgramManager.Instance.user;
            return new string[] { user.memberSeq, user.credit };
        }
    }
}
