/*
 * Moves a grid-based character one cell at a time and turns it in quarter turns through awaitable
 * calls. MoveAsync and RotateAsync record a start and end pose, create a TaskCompletionSource,
 * switch the state to Moving or Rotating, and await that task. Update advances the interpolation
 * each frame and completes the task when it reaches the end, so only one move or turn runs at a
 * time and later callers poll until the state is Idle again. LateUpdate pins Y to the recorded
 * base height. Trigger contacts on the destination, item and step layers raise GP_CharacterManager
 * events, and each action restarts a six-second coroutine that toggles the program manager's wait
 * signal.
 */
using DG.Tweening;
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;

namespace Allavex.CodingBlock
{
    [DisallowMultipleComponent]
    public class GP_Locomotion : MonoBehaviour
    {
        [Header("Movement Durations")]
        [SerializeField, Min(0.01f)] private float moveDuration = 0.25f;
        /// <summary>
        /// Pause between consecutive cells of one MoveAsync call, multiplied by
        /// GP_ProgramManager.moveDelper. It is not applied after the last cell.
        /// </summary>
        [SerializeField, Min(0f)] private float stepPauseSeconds = 1f;
        /// <summary>
        /// Seconds for one quarter turn, used as the divisor for _rotT in Update.
        /// </summary>
        [SerializeField, Min(0.01f)] private float rotateDuration = 0.18f;

        [Header("Cell size")]
        [SerializeField] float size_Cell = 1f;
        [Tooltip("다음 칸 점유 검사 상자 반크기 (Y는 얇게)")]
        [SerializeField] Vector3 cellCheckHalf = new Vector3(0.45f, 0.25f, 0.45f);

        [Header("Y Lock")]
        [SerializeField] bool forceLockY = true;
        /// <summary>
        /// When set, Awake adds Y-position and X/Z-rotation freezes to an attached Rigidbody.
        /// </summary>
        [SerializeField] bool freezeRigidbodyY = true;

        [SerializeField] Direction startDirection;

        [Header("Forward checker")]
        [SerializeField] Transform trs_ForwardChecker;

        [Header("Obstacle Check (next cell)")]
        [Tooltip("장애물 레이어만 포함")]
        [SerializeField] LayerMask obstacleMask;
        [SerializeField] bool includeTriggerObstacles;
        [SerializeField] bool syncTransformsOnQuery;

        [Header("Model (optional)")]
        [Tooltip("회전만 별도 모델에 적용하고 싶을 때 지정. 비워두면 transform 사용")]
        [SerializeField] Transform modelOverride;
        [SerializeField] Animator anim;
        [SerializeField] ParticleSystem ps_Step;
        /// <summary>
        /// Trigger names indexed by (int)moveType, so their order must follow the Type_Move values.
        /// </summary>
        [SerializeField] string[] moveAnims = { "Walk", "Run" };
        [SerializeField] Type_Move moveType;
        /// <summary>
        /// Sound keys indexed by (int)moveType. Indices beyond the array length are skipped
        /// wherever a sound is played, stopped or replaced.
        /// </summary>
        [SerializeField] string[] moveSounds;
        /// <summary>
        /// When true, a turn is shown through the animator's "TurnTime" parameter, and the model
        /// only snaps to the final rotation at the end.
        /// </summary>
        [SerializeField] bool isRotateAnim;
        UnityAction act_Step;

        [SerializeField] GP_BlockSinker sinker;

        [Header("Contact Events")]
        [SerializeField] LayerMask destinationMask;
        [SerializeField] LayerMask itemMask;
        [SerializeField] LayerMask StepMask;
        [SerializeField] bool destinationDebugLogs = true;
        [SerializeField] bool itemDebugLogs;
        [SerializeField] Transform trs_HeadTop;
        [SerializeField] Transform trs_ItemPos;
        /// <summary>
        /// Height above trs_HeadTop at which Set_ScaleFactor places the item anchor.
        /// </summary>
        float effectDist = 0.53f;

        // 내부 상태
        enum State { Idle, Moving, Rotating }
        /// <summary>
        /// Single gate for all motion: Update only animates in Moving or Rotating, and IsBusy
        /// reports any state other than Idle.
        /// </summary>
        State _state = State.Idle;

        Transform _tr, _model;
        Vector3 _moveFrom, _moveTo;
        /// <summary>
        /// Move progress from 0 to 1, clamped in Update.
        /// </summary>
        float _moveT;
        float _activeMoveDuration;
        Quaternion _rotFrom, _rotTo;
        float _rotT;

        readonly Collider[] _hits = new Collider[8];
        /// <summary>
        /// Shared by MoveAsync or RotateAsync and Update: the async method awaits it, and Update
        /// resolves and clears it when the motion finishes.
        /// </summary>
        TaskCompletionSource<bool> _tcs;

        /// <summary>
        /// Height the character is held at. It is captured in Awake and SnapToGridXZ, and it is
        /// used as the Y of every move target.
        /// </summary>
        float _baseY;

        public Direction CurrentDirection { get; private set; }
        public bool IsBusy => _state != State.Idle;
        public float BaseY => _baseY;
        bool isGoal;
        /// <summary>
        /// True from a step-layer contact until StepReached has fired after motion stops. While
        /// true it keeps CheckMissionFail from reporting failure.
        /// </summary>
        bool isStep;
        UnityAction act_EmptyCell;
        UnityAction act_Goal;
        Transform _trsCam;
        Tweener twr_CamShake;
        /// <summary>
        /// Running Func_InputWait coroutine. It is stopped and restarted on each action, so the
        /// idle handling fires six seconds after the latest one.
        /// </summary>
        Coroutine coro_IdleWait;
        void Awake()
        {
            _tr = transform;
            // Rotations go to the override model when one is assigned, otherwise to this
            // transform.
            _model = modelOverride ? modelOverride : _tr;
            _baseY = _tr.position.y;

            // Needs a camera tagged MainCamera to exist at Awake; it is used later for the walk
            // camera shake.
            _trsCam = Camera.main.transform;

            var rb = GetComponent<Rigidbody>();
            // Constraints are OR-ed in, so constraints already set on the Rigidbody are kept.
            if (rb && freezeRigidbodyY)
                rb.constraints |= RigidbodyConstraints.FreezePositionY 
                                  | RigidbodyConstraints.FreezeRotationX 
                                  | RigidbodyConstraints.FreezeRotationZ; 

            // Rounding X and Z to whole units first means later moves, which also round, stay on
            // the integer grid.
            SnapToGridXZ();
            SetDirectionInstant(startDirection);
        }

        void Update()
        {
            switch (_state)
            {
                case State.Moving:
                    // Example: with 0.25 s at 60 fps each frame adds about 0.067, reaching 1 after
                    // 15 frames. Min keeps the last value at exactly 1.
                    _moveT = Mathf.Min(1f, _moveT + Time.deltaTime / _activeMoveDuration);
                    // Unclamped lerp is fine here because Ease maps 0 to 1 onto 0 to 1.
                    _tr.position = Vector3.LerpUnclamped(_moveFrom, _moveTo, Ease(_moveT));
                    if (_moveT >= 1f)
                    {
                        // Snaps exactly to the target so eased rounding error does not accumulate
                        // across cells.
                        _tr.position = _moveTo;
                        _state = State.Idle;
                        // Wakes the awaiting MoveAsync. Clearing the field stops a later
                        // completion from touching a task that was already resolved.
                        _tcs?.TrySetResult(true);
                        _tcs = null;
                    }
                    break;

                case State.Rotating:
                    _rotT = Mathf.Min(1f, _rotT + Time.deltaTime / rotateDuration);
                    // TurnTime is overshot by 10%: _rotT 0.5 sends 0.55 and the end sends 1.1.
                    if (isRotateAnim) anim.SetFloat("TurnTime", _rotT *1.1f);
                    else _model.rotation = Quaternion.SlerpUnclamped(_rotFrom, _rotTo, Ease(_rotT));
                    if (_rotT >= 1f)
                    {
                        _model.rotation = _rotTo;
                        _state = State.Idle;
                        _tcs?.TrySetResult(true);
                        _tcs = null;
                        // Runs after every finished turn, in both the animated and the slerp mode.
                        anim.SetTrigger("Idle");
                    }
                    break;
            }
        }

        void LateUpdate()
        {
            if (!forceLockY) return;
            var p = _tr.position;
            // Approximately avoids rewriting the position when the height already matches.
            if (!Mathf.Approximately(p.y, _baseY))
                _tr.position = new Vector3(p.x, _baseY, p.z);
        }

        #region Public API
        public void Set_StepAction(UnityAction act) => act_Step = act;
        /// <summary>
        /// Step time reported to callers: Run returns 75%, for example 0.25 becomes 0.1875.
        /// </summary>
        public float Get_Duration()
        {
            if (moveType == Type_Move.Run) return moveDuration * 0.75f;
            return moveDuration;            
        }
        /// <summary>
        /// Moves |cells| cells along CurrentDirection; a negative count steps backward without
        /// turning. Before each cell it runs the obstacle check, the empty-cell check and the event
        /// check, and any of them ends the whole call. Otherwise it starts the animation, sound,
        /// particles and optional camera shake, hands the motion to Update and awaits it, then
        /// stops the effects and pauses before the next cell.
        /// </summary>
        public async Task MoveAsync(int cells)
        {
            while (_state != State.Idle) await Task.Delay(500);

            // Zero cells returns only after any running motion has finished, with no checks and no
            // effects.
            if (cells == 0) return;

            // Lets the raycasts see colliders whose transforms were moved earlier this frame.
            if (syncTransformsOnQuery) Physics.SyncTransforms();

            int steps = Mathf.Abs(cells);
            // Example: cells -2, size_Cell 1, _scale 2 gives a step of 2 units opposite the
            // facing, taken twice.
            Vector3 stepDir = DirToVec(CurrentDirection) * (cells >=0 ? size_Cell * _scale : -size_Cell * _scale);

            for (int i = 0; i < steps; i++)
            {
                Vector3 start = _tr.position;
                // Rounding X and Z absorbs drift; for example start x 3.0001 plus step 1 gives 4.
                // Y is always the base height.
                Vector3 target = new Vector3(
                Mathf.Round(start.x + stepDir.x),
                _baseY,
                Mathf.Round(start.z + stepDir.z)
                );

                // A hit on obstacleMask within 3 units of the forward checker shows the blocking
                // popup, marks the program step as ended, and cancels the remaining cells.
                if (IsBlocked(target))
                {
                    GP_PopupManager.Instance.ResultPopupShow("BlockingOBJ","Cancle","Ok",null,null,false);
                    GP_ProgramManager.Instance.IsEndStep = true;
                    break; // 진행 중단
                }
                // When the same ray hits nothing on any layer within 3 units, the empty-cell
                // listeners run and the program step ends.
                if (IsEmptyCell())
                {
                    act_EmptyCell?.Invoke();
                    GP_ProgramManager.Instance.IsEndStep = true;
                    break; 
                }

                // A running program event stops the move before any animation starts.
                if (GP_ProgramManager.Instance.IsEvent) break; // 이벤트 진행 중이면 중단

                if(coro_IdleWait != null) StopCoroutine(coro_IdleWait);
                coro_IdleWait = StartCoroutine(Func_InputWait());
                anim.ResetTrigger("Other1"); 

                if (anim != null)
                {
                    // Chooses the Walk or Run trigger, plus the matching looping sound, from
                    // moveType.
                    anim.SetTrigger(moveAnims[(int)moveType]);
                    if(moveSounds.Length > (int)moveType) GP_Manager_Sound.Inn.Set_Sound(moveSounds[(int)moveType], Type_Sound.Effects, true);
                    ps_Step.Play();
                }

                _tcs = new TaskCompletionSource<bool>();
                _moveFrom = start;
                _moveTo = target;
                _moveT = 0f;
                // Max keeps the per-frame division in Update away from zero.
                _activeMoveDuration = Mathf.Max(0.0001f, moveDuration);

                // Run shortens only the interpolation time. The pause between cells is not
                // shortened.
                if (moveType == Type_Move.Run)
                {
                    _activeMoveDuration *= 0.75f;
                }
                else if (moveType == Type_Move.Walk && _scale > 1f)
                {
                    if (twr_CamShake != null) twr_CamShake.Kill();
                    // A looping camera shake starts 0.14 s in for walking at an enlarged scale. It
                    // is killed after the cell completes.
                    twr_CamShake = _trsCam.DOShakePosition(0.3f, 0.1f, 100, 90, false, true).SetLoops(-1).SetDelay(0.14f);
                }
                // The step callback runs before the state flips, so Update has not yet moved the
                // character.
                act_Step?.Invoke(); 
                _state = State.Moving;
                // Resumes when Update reaches the target and resolves the task.
                await _tcs.Task;

                if (anim != null) 
                {
                    anim.SetTrigger("Idle");

                    if(moveSounds.Length > (int)moveType) GP_Manager_Sound.Inn.Func_StopSound(moveSounds[(int)moveType]);
                    ps_Step.Stop();

                    // Stops the looping shake so it does not carry over into the pause or the next
                    // cell.
                    if (twr_CamShake != null) twr_CamShake.Kill();
                }

                // Example: stepPauseSeconds 1 and moveDelper 0.5 give a 500 ms wait between cells.
                if (i < steps - 1 && stepPauseSeconds > 0f)
                    await Task.Delay((int)(stepPauseSeconds * 1000f * GP_ProgramManager.Instance.moveDelper));
            }
        }
        public void Func_MoveSoundChange(string soundKey, Type_Move moveType)
        {
            // An out-of-range moveType leaves the sound table unchanged.
            if(moveSounds.Length > (int)moveType) moveSounds[(int)moveType] = soundKey;
        }
        /// <summary>
        /// Turns a quarter left when dirSign is Left and a quarter right for any other value, then
        /// waits until Update finishes the turn.
        /// </summary>
        public async Task RotateAsync(Direction dirSign)
        {
            if (_state != State.Idle)
            {
                while (_state != State.Idle) await Task.Delay(500);
            }

            // Wraps the enum's integer value modulo 4: adding 3 is one step back, so Left from 0
            // gives 3, and Right from 3 gives 0.
            CurrentDirection = dirSign == Direction.Left
                ? (Direction)(((int)CurrentDirection + 3) & 3)
                : (Direction)(((int)CurrentDirection + 1) & 3);

            if (coro_IdleWait != null) StopCoroutine(coro_IdleWait);
            coro_IdleWait = StartCoroutine(Func_InputWait());
            anim.ResetTrigger("Other1");
            if (isRotateAnim)
            {
                anim.SetFloat("TurnTime", 0f);
                // The trigger is the enum member's name, so the animator needs triggers named
                // after the Direction values that are used here.
                anim.SetTrigger(dirSign.ToString());
            }
            else
            {
                // Without turn animations, the Walk clip plays while Update slerps the model.
                anim.SetTrigger("Walk");
            }
     
            _tcs = new TaskCompletionSource<bool>();
            _rotFrom = _model.rotation;
            // Target yaw comes from the already-updated direction, not from the current model
            // rotation.
            _rotTo = Quaternion.Euler(0f, DirToAngleY(CurrentDirection), 0f);
            _rotT = 0f;
            _state = State.Rotating;

            await _tcs.Task;
        }

        public void CheckMissionFail()
        {
            // Failure is reported only when the destination was never entered and no step-flag
            // contact is still waiting to be handled.
            if (!isGoal && !isStep)
            {
                GP_CharacterManager.Instance.MissionFailed?.Invoke();
            }
        }
        public void Set_MoveType(Type_Move state)
        {
            moveType = state;
        }

        /// <summary>
        /// Sets facing with no animation, rotating both the root and the model so they agree.
        /// </summary>
        public void SetDirectionInstant(Direction d)
        {
            CurrentDirection = d;
            var rot = Quaternion.Euler(0f, DirToAngleY(CurrentDirection), 0f);
            _tr.rotation = rot;
            _model.rotation = rot;
        }
        #endregion

        // --------------------
        // 내부 유틸
        // --------------------
        void SnapToGridXZ()
        {
            // Rounds only X and Z. Y is kept and recorded as the new base height.
            _tr.position = new Vector3(
                Mathf.Round(_tr.position.x),
                _tr.position.y,
                Mathf.Round(_tr.position.z)
            );
            _baseY = _tr.position.y; // ★ 눕지 않도록 현재 Y 고정
        }


        /// <summary>
        /// True when a ray from the forward checker along its forward axis hits an obstacleMask
        /// collider within 3 units.
        /// </summary>
        bool IsBlocked(Vector3 targetWorldPos)
        {
            if(Physics.Raycast(trs_ForwardChecker.position, trs_ForwardChecker.forward, out var hit, 3f, obstacleMask))
            {
                return true; // 장애물이 있음
            }
            return false;
        }
        /// <summary>
        /// Uses the same ray as IsBlocked but with no layer mask, so a hit on anything means the
        /// cell is not empty.
        /// </summary>
        bool IsEmptyCell()
        {
            if (Physics.Raycast(trs_ForwardChecker.position, trs_ForwardChecker.forward, out var hit, 3f))
            {
                return false;
            }
            return true;
        }
        public void Set_EmptyCellEvent(UnityAction _act)
        {
            // Handlers accumulate with +=, so the same action registered twice runs twice.
            act_EmptyCell += _act;
        }
        /// <summary>
        /// Example: layer 8 with mask value 0x100 sets bit 8, so the result is true.
        /// </summary>
        static bool InMask(int layer, LayerMask mask) => (mask.value & (1 << layer)) != 0;

        /// <summary>
        /// The three masks are checked independently, so one collider can count as destination,
        /// item and step at once.
        /// </summary>
        void OnTriggerEnter(Collider other)
        {
            int layer = other.gameObject.layer;

            if (InMask(layer, destinationMask))
            {
                if (destinationDebugLogs) Debug.Log($"[Locomotion] Destination ENTER {other.name}");
                isGoal = true;
                GP_CharacterManager.Instance?.DestinationReached?.Invoke();
            }

            if (InMask(layer, itemMask))
            {
                if (itemDebugLogs) Debug.Log($"[Locomotion] Item ENTER {other.name}");
                GP_CharacterManager.Instance?.itemReached?.Invoke();
                // Disabling the item stops it from triggering again.
                other.gameObject.SetActive(false);
            }
            if (InMask(layer, StepMask))
            {
                isStep = true;
                // StepReached is deferred until the current move ends, so listeners see the
                // character settled in its cell.
                StartCoroutine(Func_WaitIdle(() => {
                    GP_CharacterManager.Instance?.StepReached?.Invoke();
                    isStep = false;
                }));
                if (itemDebugLogs) Debug.Log($"[Locomotion] Step Flag ENTER {other.name}");
                other.gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// Polls once per frame until no move or turn is running, then invokes the action.
        /// </summary>
        System.Collections.IEnumerator Func_WaitIdle(Action act)
        {
            while (_state != State.Idle)
            {
                yield return null;
            }
            act?.Invoke();
        }
        /// <summary>
        /// Front and any unlisted value map to +Z.
        /// </summary>
        static Vector3 DirToVec(Direction d)
        {
            switch (d)
            {
                case Direction.Left: return Vector3.left;
                case Direction.Back: return Vector3.back;
                case Direction.Right: return Vector3.right;
                default: return Vector3.forward;
            }
        }
        /// <summary>
        /// Yaw matches DirToVec: 90 degrees faces +X (Right) and 270 faces -X (Left).
        /// </summary>
        static float DirToAngleY(Direction d)
        {
            switch (d)
            {
                case Direction.Left: return 270f;
                case Direction.Back: return 180f;
                case Direction.Right: return 90f;
                default: return 0f; // Vector3.forward
            }
        }

        /// <summary>
        /// Example: t 0.25 gives 0.15625 and t 0.5 gives 0.5, easing in and out while ending
        /// exactly at 1.
        /// </summary>
        static float Ease(float t) => t * t * (3f - 2f * t); // smoothstep

        /// <summary>
        /// Keeps each half-extent of the cell check box at 0.01 or more.
        /// </summary>
        void OnValidate()
        {
            // 검사 박스가 너무 얇지 않게 최소값 보정
            if (cellCheckHalf.x < 0.01f) cellCheckHalf.x = 0.01f;
            if (cellCheckHalf.y < 0.01f) cellCheckHalf.y = 0.01f;
            if (cellCheckHalf.z < 0.01f) cellCheckHalf.z = 0.01f;
        }


        /// <summary>
        /// Resets only the logical facing and the stored rotation endpoints; the transforms keep
        /// their current rotation.
        /// </summary>
        public void Func_Reset()
        {
            CurrentDirection = Direction.Front;
            _rotFrom = Quaternion.identity;
            _rotTo = Quaternion.identity;
        }
        /// <summary>
        /// Multiplies the step length. Values above 1 also enable the walk camera shake.
        /// </summary>
        float _scale = 1f;
        /// <summary>
        /// Example: scale 2 with size_Cell 1 puts the forward checker 2 units ahead. Any scale
        /// other than exactly 1 lowers the model's parent 0.3 below the sinker level.
        /// </summary>
        public void Set_ScaleFactor(float scale)
        {
            _scale = scale;
            Vector3 checkerPos = trs_ForwardChecker.localPosition;
            checkerPos.z = size_Cell * scale;
            trs_ForwardChecker.localPosition = checkerPos;

            Vector3 itemPos = trs_ItemPos.position;
            itemPos.y = trs_HeadTop.position.y + effectDist;
            trs_ItemPos.position = itemPos;

            Vector3 modelParentPos = anim.transform.parent.localPosition;
            if (scale == 1f)
                modelParentPos.y = sinker.Get_SinkLevel();
            else
                modelParentPos.y = sinker.Get_SinkLevel() - 0.3f;
                
            anim.transform.parent.localPosition = modelParentPos;
        }
        public void Set_StartCell(Transform target)
        {
            Vector3 temp = target.localPosition;
            // Example: sink level 0.5 at scale 2 sets local Y to 1.
            temp.y = sinker.Get_SinkLevel()  * _scale;
            target.localPosition = temp;
        }
        public void Set_StepParticle(ParticleSystem ps)
        {
            // The previous particle object is deactivated before the new one replaces it and is
            // activated.
            if (ps_Step != null)
            {
                ps_Step.gameObject.SetActive(false);
            }
            ps_Step = ps;
            ps_Step.gameObject.SetActive(true);
        }
        /// <summary>
        /// Plays a pickup on one DOTween timeline. At 0 s the item jumps to the item anchor over
        /// 0.3 s while the model turns to frontYAng. The anchor shows at 0.3 s. At 1.6 s the item
        /// shrinks over 0.5 s and the anchor hides. At 1.8 s the model turns back over 0.5 s, and
        /// act runs when the sequence completes.
        /// </summary>
        public void Set_ItemGet(Transform target, float frontYAng, UnityAction act)
        {
            float basicAng = anim.transform.eulerAngles.y;
            // The jump height follows the model size: a local scale of 3 gives 1.5 units.
            float scale = anim.transform.localScale.x/3f;
            GP_Manager_Sound.Inn.Set_Sound("02_Receiving_item_sound", Type_Sound.Effects, false);
            anim.SetTrigger("GetItem");
            target.DOJump(trs_ItemPos.position, 1.5f*scale,1,0.3f,false);

            Sequence seq = DOTween.Sequence();
            seq.Insert(0, anim.transform.DORotate(new Vector3(0f, frontYAng, 0f), 0.3f));
            seq.InsertCallback(0.3f, () =>
            {
                trs_ItemPos.gameObject.SetActive(true);
            });
            seq.Insert(1.6f, target.DOScale(0, 0.5f));
            seq.InsertCallback(1.6f, () =>
            {
                trs_ItemPos.gameObject.SetActive(false);
            });

            seq.Insert(1.8f, anim.transform.DORotate(new Vector3(0f, basicAng, 0), 0.5f));

            seq.OnComplete(() =>
            {
                act?.Invoke();
            });
        }
        /// <summary>
        /// Raises IsWaitSignal immediately and clears it six seconds later unless the coroutine is
        /// restarted first.
        /// </summary>
        System.Collections.IEnumerator Func_InputWait()
        {
            GP_StepController.Inn.Func_RootFairyOff();
            GP_ProgramManager.Instance.IsWaitSignal = true;
            yield return new WaitForSeconds(6f);
            Set_IdleState();
        }
        private void Set_IdleState()
        {
            GP_ProgramManager.Instance.IsWaitSignal = false;
            // The idle state is entered only when no program event is running.
            if (!GP_ProgramManager.Instance.IsEvent) GP_StepController.Inn.Set_IdleState();
        }
    }
}
