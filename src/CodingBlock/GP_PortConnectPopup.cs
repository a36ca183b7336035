/*
 * Single-button popup: both strings go through GP_TextSetter_TMP, and the button closes the popup
 * through GP_PopupController.Close, passing the callback on.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Allavex.CodingBlock
{
    public class GP_PortConnectPopup : GP_PopupController
    {
        [SerializeField] private GP_TextSetter_TMP desText;
        [SerializeField] private GP_TextSetter_TMP buttonText;
        [SerializeField] private Button button;

        public void Show(string des, string text, Action callback)
        {
            desText.Set_KeyAndText(des);
            buttonText.Set_KeyAndText(text);

            button.onClick.AddListener(() =>
            {
                Close(callback);
            });
            Show();
        }

    }
}    
