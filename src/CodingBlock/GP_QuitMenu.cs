/*
 * Each caller button toggles the quit menu. activeInHierarchy counts a menu under an inactive
 * parent as hidden, so a click then activates it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Allavex.CodingBlock
{
    public class GP_QuitMenu : MonoBehaviour
    {
        [SerializeField] private GameObject obj_QuitMenu;
        [SerializeField] private Button[] btn_MenuCaller;

        private void Start()
        {
            for (int i = 0; i < btn_MenuCaller.Length; i++)
            {
                btn_MenuCaller[i].onClick.AddListener(() =>
                {
                    if (obj_QuitMenu.activeInHierarchy) obj_QuitMenu.SetActive(false);
                    else obj_QuitMenu.SetActive(true);
                });
            }
        }
    }
}
