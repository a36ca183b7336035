/*
 * Places a PC model at a marker for each tutorial state. State 0 loops a USB plug along every
 * pos_MoveUSB marker; state 1 leaves the plug resting at marker 2.
 */
using DG.Tweening;
using UnityEngine;

namespace Allavex
{
    public class GP_Tuto01_PC : GP_TutoOBJ
    {
        [SerializeField]
        GameObject obj_MoveUSB;
        [SerializeField]
        Transform[] pos_MoveUSB;

        [SerializeField]
        Transform[] pos_PC;

        public override void Func_TutoWork(int _state)
        {
            gameObject.SetActive(true);

            switch (_state)
            {
                case 0:
                    transform.position = pos_PC[0].position;
                    transform.eulerAngles = pos_PC[0].eulerAngles;

                    obj_MoveUSB.transform.position = pos_MoveUSB[0].position;
                    obj_MoveUSB.transform.eulerAngles = pos_MoveUSB[0].eulerAngles;
                    // Builds the path from the local positions of every marker, in array order.
                    Vector3[] PathLocal = new Vector3[pos_MoveUSB.Length];

                    for (int i = 0; i < PathLocal.Length; i++)
                    {
                        PathLocal[i] = pos_MoveUSB[i].localPosition;
                    }

                    if (seq_Tuto != null)
                        seq_Tuto.Kill();
                    seq_Tuto = DOTween.Sequence();

                    seq_Tuto.Insert(0, obj_MoveUSB.transform.DOLocalPath(PathLocal, 2));
                    // The plug turns to marker 1's angle during the first second, while it moves
                    // along the whole path over two seconds.
                    seq_Tuto.Insert(0, obj_MoveUSB.transform.DOLocalRotate(pos_MoveUSB[1].transform.localEulerAngles, 1));

                    // Adds a one-second pause, so each restart loop lasts 3 s.
                    seq_Tuto.AppendInterval(1).SetLoops(-1, LoopType.Restart);
                    break;
                case 1:
                    transform.position = pos_PC[1].position;
                    transform.eulerAngles = pos_PC[1].eulerAngles;

                    obj_MoveUSB.transform.localPosition = pos_MoveUSB[2].localPosition;
                    obj_MoveUSB.transform.localEulerAngles = pos_MoveUSB[2].localEulerAngles;
                    break;
            }
        }
    }
}
