/*
 * Two-button result popup whose texts go through GP_TextSetter_TMP components found on the
 * assigned text objects. Each button closes the popup through GP_PopupController.Close with its
 * own callback, and an OK-style popup hides the left button.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Allavex.CodingBlock
{
    public class GP_ResultPopup : GP_PopupController
    {
        [SerializeField] private TMP_Text desText;
        [SerializeField] private TMP_Text leftButtonText;
        [SerializeField] private TMP_Text rightButtonText;
        [SerializeField] private Button leftButton;
        [SerializeField] private Button rightButton;

        private GP_TextSetter_TMP desSetter;
        private GP_TextSetter_TMP leftButtonSetter;
        private GP_TextSetter_TMP rightButtonSetter;

        public void Show(string des, string leftText, string rightText, Action leftCallback, Action rightCallback, bool isOkPopup)
        {
            // The setters are looked up once, on the first Show, and reused after that.
            if (this.desSetter == null)
            {
                this.desSetter = desText.GetComponent<GP_TextSetter_TMP>();
                this.leftButtonSetter = leftButtonText.GetComponent<GP_TextSetter_TMP>();
                this.rightButtonSetter = rightButtonText.GetComponent<GP_TextSetter_TMP>();
            }

            desSetter.Set_KeyAndText(des);
            leftButtonSetter.Set_KeyAndText(leftText);
            rightButtonSetter.Set_KeyAndText(rightText);

            if (isOkPopup)
            {
                leftButton.gameObject.SetActive(false);
            }
            else
            {
                leftButton.gameObject.SetActive(true);
            }


            leftButton.onClick.AddListener(() =>
            {
                Close(leftCallback);
            });

            rightButton.onClick.AddListener(() =>
            {
                Close(rightCallback);
            });

            Show();
        }
    }
}
