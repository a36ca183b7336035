/*
 * Serial-port picker panel. Enabling it fills the dropdown with the machine's port names. Picking
 * an entry, or pressing confirm, opens that port at 115200 baud and passes it to
 * GP_ProgramManager. A popup then reports success, and closes this panel on OK, or asks for
 * another port. The tutorial button records the current stage and scene name before loading
 * "Tutorial1".
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using DG.Tweening.Core;

namespace Allavex.CodingBlock
{
    public class GP_PortController : MonoBehaviour
    {
        [SerializeField] private TMP_Dropdown portDropdown;
        [SerializeField] private Button closeButton; // 나가기 버튼
        [SerializeField] private Button refreshButton; // 포트 갱신 버튼
        [SerializeField] private Button tutorialButton;
        [SerializeField] private Button btn_Confirm;

        private readonly int baudRate = 115200;
        private SerialPort serialPort;

        private void Start()
        {
            // 버튼 이벤트 연결
            closeButton?.onClick.AddListener(Close);
            tutorialButton?.onClick.AddListener(GoToTutorial);
            refreshButton.onClick.AddListener(RefreshPortList);

            // onValueChanged fires only when the index changes. Selecting the already-shown entry,
            // such as index 0 after a refresh, needs the confirm button below to trigger a
            // connection.
            portDropdown.onValueChanged.AddListener(PortSelected);

            btn_Confirm.onClick.AddListener(() => {
                PortSelected(portDropdown.value);
            });
        }

        private void OnDestroy()
        {
            // 버튼 해제 처리
            closeButton?.onClick.RemoveListener(Close);
            tutorialButton?.onClick.RemoveListener(GoToTutorial);
            refreshButton.onClick.RemoveListener(RefreshPortList);
        }

        private void OnEnable()
        {
            RefreshPortList();
        }

        private void Connect(string portName)
        {
            try
            {
                // Only one port is held. An open previous port is closed before the field is
                // replaced.
                if (serialPort != null && serialPort.IsOpen)
                { 
                    serialPort.Close();
                }
                serialPort = new SerialPort(portName, baudRate); // 포트 이름과 보레이트
                serialPort.Open();
                // Set after Open, so reads on this port wait at most 100 ms before timing out.
                serialPort.ReadTimeout = 100;
                GP_ProgramManager.Instance.SetSerialPort(serialPort);

                GP_PopupManager.Instance.PortConnectPopupShow("ConnectedPort", "Ok", () => { gameObject.SetActive(false); });
            }
            catch (System.Exception e)
            {
                Debug.LogError($"포트 열기 실패: {e.Message}");
                GP_PopupManager.Instance.PortConnectPopupShow("ReSelectPort", "Ok", null);
            }
        }
        
        private void PortSelected(int index)
        {
            string selectedPort = portDropdown.options[index].text;

            // Names containing "COM" or "/dev/" are treated as ports. Other text, such as the
            // not-found placeholder reached through the confirm button, only logs a warning.
            if (selectedPort.Contains("COM") || selectedPort.Contains("/dev/"))
                Connect(selectedPort);
            else
            {
                Debug.LogWarning("올바른 포트가 아닙니다.");
            }
        }

        private void Close()
        {
            gameObject.SetActive(false);
        }

        private void RefreshPortList()
        {
            portDropdown.ClearOptions();

            // Distinct drops duplicate names that GetPortNames can return.
            List<string> availablePorts = SerialPort.GetPortNames().Distinct().ToList();

            // 포트가 없을 경우 처리
            if (availablePorts.Count == 0)
            {
                // With no ports, a localized placeholder becomes the only option and the dropdown
                // is disabled so it cannot be picked directly.
                availablePorts.Add(GP_Manager_SceneText.Inn.Get_Text("PortNotFound", null));
                portDropdown.interactable = false;
            }
            else
            {
                portDropdown.interactable = true;
            }

            portDropdown.AddOptions(availablePorts);
        }

        private void GoToTutorial()
        {
            GP_StepController.Inn.Set_NowStageInfo();
            // Stored before the load so the scene being left can be recorded by name.
            GP_ProgramManager.Instance.name_BeforeScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            GP_ProgramManager.Instance.Set_LoadScene("Tutorial1");
        }
    }
}
