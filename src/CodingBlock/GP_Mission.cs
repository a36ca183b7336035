/*
 * Shows one pair of description text and mission image at a time, steps forward through the pairs,
 * and closes back to the first pair. NextDescription and Close both hide everything with Init and
 * then show one index. Both arrays are read with that same index, so missionImages needs at least
 * as many entries as desTexts.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Allavex.CodingBlock
{
    public class GP_Mission : MonoBehaviour
    {
        [SerializeField]
        private Button closeButton;
        [SerializeField]
        private Button nextButton;
        [SerializeField]
        private TMP_Text buttonText;
        [SerializeField]
        private TMP_Text[] desTexts;
        [SerializeField]
        private Image[] missionImages;
        int index = 0;


        private void Start()
        {
            closeButton.onClick.AddListener(Close);
            nextButton.onClick.AddListener(NextDescription);
        }

        private void OnDestroy()
        {
            closeButton.onClick.RemoveListener(Close);
            nextButton.onClick.RemoveListener(NextDescription);
        }

        private void NextDescription()
        {
            Init();
            // Wraps after the last entry; with 3 texts, index 2 goes back to 0.
            index = (index + 1) % desTexts.Length;
            desTexts[index].gameObject.SetActive(true);
            missionImages[index].gameObject.SetActive(true);
        }

        private void Close()
        {
            Init();
            // Resets to the first pair before hiding the panel, so reopening it starts there.
            index = 0;
            desTexts[0].gameObject.SetActive(true);
            missionImages[0].gameObject.SetActive(true);
            gameObject.SetActive(false);
        }

        private void Init()
        {
            foreach (var desText in desTexts)
            {
                desText.gameObject.SetActive(false);
            }
            foreach (var image in missionImages)
            {
                image.gameObject.SetActive(false);
            }
        }
    }
}
