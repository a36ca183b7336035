/*
 * Mute toggle that, when turned on, saves the current BGM, effects and narration volumes to
 * PlayerPrefs and sets all three to 0. Turning it off restores them from those saved values. It
 * starts on, without firing its handler, when BGM volume is already 0.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Allavex.CodingBlock
{
    public class GP_Toggle_Mute : MonoBehaviour
    {
        private Toggle tog_My;

        private void Start()
        {
            tog_My = GetComponent<Toggle>();
            tog_My.onValueChanged.AddListener((a) => { Set_SoundState(); });

            if(GP_Manager_Sound.Inn.Get_Volume(Type_Sound.BGM) == 0f) tog_My.SetIsOnWithoutNotify(true);
        }

        private void Set_SoundState()
        {
            if (tog_My.isOn)
            {
                var tmp_BGM = GP_Manager_Sound.Inn.Get_Volume(Type_Sound.BGM);

                PlayerPrefs.SetFloat("Volume", 0f);
                PlayerPrefs.SetFloat("BV_BGM", tmp_BGM);
                PlayerPrefs.SetFloat("BV_Effect", GP_Manager_Sound.Inn.Get_Volume(Type_Sound.Effects));
                PlayerPrefs.SetFloat("BV_Narration", GP_Manager_Sound.Inn.Get_Volume(Type_Sound.Narrations));

                GP_Manager_Sound.Inn.Set_Volume(0f, Type_Sound.BGM);
                GP_Manager_Sound.Inn.Set_Volume(0f, Type_Sound.Effects);
                GP_Manager_Sound.Inn.Set_Volume(0f, Type_Sound.Narrations);
            }
            else
            {
                var tmp_BGM = PlayerPrefs.GetFloat("BV_BGM"); // 값을 미리 구할 시 더미 클라이언트에서 이미 0으로 초기화되어 있어 문제 생김
                // "Volume" follows the BGM level: 0 when muted, or the restored BGM value here; a
                // key never saved reads as 0.
                PlayerPrefs.SetFloat("Volume", tmp_BGM);

                GP_Manager_Sound.Inn.Set_Volume(tmp_BGM, Type_Sound.BGM);
                GP_Manager_Sound.Inn.Set_Volume(PlayerPrefs.GetFloat("BV_Effect"), Type_Sound.Effects);
                GP_Manager_Sound.Inn.Set_Volume(PlayerPrefs.GetFloat("BV_Narration"), Type_Sound.Narrations);
            }
        }
    }
}
