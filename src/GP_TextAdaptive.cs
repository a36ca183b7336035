/*
 * Shows on a TMP text the part of a key after its last underscore, or the whole string when it has
 * no underscore, and returns the shown text on request.
 */
using UnityEngine;
using TMPro;
using UnityEngine.Events;

namespace Allavex
{
    public class GP_TextAdaptive : MonoBehaviour
    {
        [SerializeField]
        private TMP_Text txt_target;

        #region Custom Method
        /// <summary>
        /// 언어 키 설정
        /// </summary>
        public void Set_Language(string _target)
        {
           // Example: "UI_Menu_Start" splits into three parts and shows "Start"; "Start" has one
           // part and is shown unchanged.
           string[] temp = _target.Split('_');
           if(temp.Length > 1)
           {
                txt_target.text = temp[temp.Length - 1];
           }
           else
           {
                txt_target.text = _target;
           }
        }
        public void Set_Text()
        {
        }
        public string Get_Text()
        {
            return txt_target.text;
        }
        #endregion
    }
}
