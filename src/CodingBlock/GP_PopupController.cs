using System;
using UnityEngine;

namespace Allavex.CodingBlock
{
    /// <summary>
    /// 팝업 공용 : 표시, 닫기 후 콜백
    /// </summary>
    public class GP_PopupController : MonoBehaviour
    {
        public void Show()
        {
            gameObject.SetActive(true);
        }

        public void Close(Action callback)
        {
            // Unity defers Destroy to the end of the frame, so the callback still runs while this
            // popup exists.
            Destroy(gameObject);
            callback?.Invoke();
        }
    }
}
