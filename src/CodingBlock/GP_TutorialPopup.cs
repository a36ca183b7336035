/*
 * Two-button popup that assigns its strings straight to the TMP_Text fields, unlike
 * GP_ResultPopup, which passes them through GP_TextSetter_TMP. Each button closes the popup
 * through GP_PopupController.Close with its own callback.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Allavex.CodingBlock
{
    public class GP_TutorialPopup : GP_PopupController
    {
        [SerializeField] private TMP_Text desText;
        [SerializeField] private TMP_Text leftButtonText;
        [SerializeField] private TMP_Text rightButtonText;
        [SerializeField] private Button leftButton;
        [SerializeField] private Button rightButton;

        public void Show(string des, string leftText, string rightText, Action leftCallback, Action rightCallback)
        {
            desText.text = des;
            leftButtonText.text = leftText;
            rightButtonText.text = rightText;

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
