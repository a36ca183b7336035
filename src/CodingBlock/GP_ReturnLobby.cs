/*
 * Button that fades and then loads the "Lobby" scene, with the load running in the fade's
 * completion callback.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace Allavex.CodingBlock
{
    public class GP_ReturnLobby : MonoBehaviour
    {
        private Button btn_My;

        private void Start()
        {
            btn_My = GetComponent<Button>();
            btn_My.onClick.AddListener(() => { GP_PopupManager.Instance.Set_Fade(false, () => { GP_ProgramManager.Instance.Set_LoadScene("Lobby"); }); });
        }
    }
}
