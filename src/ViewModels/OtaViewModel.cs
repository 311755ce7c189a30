/*
 * Drives a firmware upgrade as a chain of queued writes, with one block outstanding at a time.
 * StartUpgrade reads the whole file and sends the first block. Each block's completion is passed
 * to the UI dispatcher, where OnBlockCompleted updates progress and sends the block at the
 * acknowledged offset. After the last block an end frame with the file length and CRC is sent, and
 * its completion clears IsUpgrading whatever the outcome. Clearing IsUpgrading, through a failed
 * block, a lost connection or Dispose, stops the chain because OnBlockCompleted then returns
 * early.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using app_pc.Protocol;
using Microsoft.Win32;

namespace app_pc.ViewModels
{
    /// <summary>
    /// 固件升级（OTA）页面的ViewModel：文件按 128 字节分块逐块写入，最后发送文件长度与 CRC
    /// </summary>
    public class OtaViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Data bytes per Upgrade frame; with the 4-byte offset, each payload is at most 132 bytes.
        /// </summary>
        private const int BlockSize = 128;
        private const int UpgradeTimeoutMs = 2000;
        /// <summary>
        /// Two resends per frame, so a block gets up to three attempts of 2000 ms each before it
        /// fails.
        /// </summary>
        private const int UpgradeRetries = 2;

        private readonly BmsClient _client;
        private readonly MainViewModel _main;
        private string _filePath;
        private int _progress;
        private bool _isUpgrading;
        /// <summary>
        /// The whole image stays in memory during the upgrade; block offsets and the final CRC are
        /// computed from it.
        /// </summary>
        private byte[] _fileData;

        public RelayCommand SelectFileCommand { get; private set; }
        public RelayCommand StartUpgradeCommand { get; private set; }

        public string FilePath
        {
            get { return _filePath; }
            set
            {
                _filePath = value;
                OnPropertyChanged();
                StartUpgradeCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// 升级进度（0–100），按已确认的字节数计算
        /// </summary>
        public int Progress
        {
            get { return _progress; }
            private set
            {
                _progress = value;
                OnPropertyChanged();
            }
        }

        public bool IsUpgrading
        {
            get { return _isUpgrading; }
            private set
            {
                _isUpgrading = value;
                OnPropertyChanged();
                StartUpgradeCommand.RaiseCanExecuteChanged();
            }
        }

        public OtaViewModel(BmsClient client, MainViewModel main)
        {
            _client = client;
            _main = main;
            SelectFileCommand = new RelayCommand(SelectFile);
            StartUpgradeCommand = new RelayCommand(StartUpgrade, CanStartUpgrade);
        }

        /// <summary>
        /// 连接或权限状态变化时由 MainViewModel 调用
        /// </summary>
        public void NotifyDependenciesChanged()
        {
            if (!_main.IsConnected)
            {
                // A lost connection clears IsUpgrading, so the next block completion stops the
                // chain.
                IsUpgrading = false;
            }
            StartUpgradeCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// 停止正在进行的升级，不再发送任何帧
        /// </summary>
        public void Dispose()
        {
            // Sets the field directly, so no property change or command refresh is raised; the
            // next completion callback sees false and stops.
            _isUpgrading = false;
        }

        private bool CanStartUpgrade()
        {
            return _main.IsConnected && _main.IsPermissionVerified && !string.IsNullOrEmpty(FilePath) && !IsUpgrading;
        }

        private void SelectFile()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "BIN (*.bin)|*.bin";
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                FilePath = dialog.FileName;
            }
        }

        private void StartUpgrade()
        {
            // The file contents are captured once here, and later changes to the file do not
            // affect this run.
            _fileData = File.ReadAllBytes(FilePath);
            Progress = 0;
            IsUpgrading = true;
            SendBlock(0);
        }

        /// <summary>
        /// 发送从 offset 开始的一块：偏移(4) + 数据；全部发完后发送结束帧：文件长度(4) + 文件 CRC-16(2)
        /// </summary>
        private void SendBlock(int offset)
        {
            // Example: a 300-byte file goes out as blocks at offsets 0, 128 and 256 (44 bytes);
            // offset 300 then reaches this branch.
            if (offset >= _fileData.Length)
            {
                byte[] end = new byte[6];
                ByteUtils.WriteUInt32BE(end, 0, (uint)_fileData.Length);
                // The CRC is computed over the whole file with the same CRC-16 as frames, but
                // stored big-endian here.
                ByteUtils.WriteUInt16BE(end, 4, ByteUtils.Crc16(_fileData, 0, _fileData.Length));
                // The end frame's result is not checked: IsUpgrading is cleared on success,
                // timeout or error reply alike.
                _client.QueueWrite(_main.CurrentAddress, (ushort)BmsCommand.UpgradeEnd, end, UpgradeTimeoutMs, UpgradeRetries,
                    result => RunOnUi(() => IsUpgrading = false));
                return;
            }

            int count = Math.Min(BlockSize, _fileData.Length - offset);
            // The payload is a 4-byte big-endian offset followed by the block bytes.
            byte[] payload = new byte[4 + count];
            ByteUtils.WriteUInt32BE(payload, 0, (uint)offset);
            Array.Copy(_fileData, offset, payload, 4, count);
            // The next offset, offset + count, is captured in the callback so the transfer resumes
            // right after the acknowledged bytes.
            _client.QueueWrite(_main.CurrentAddress, (ushort)BmsCommand.Upgrade, payload, UpgradeTimeoutMs, UpgradeRetries,
                result => RunOnUi(() => OnBlockCompleted(result, offset + count)));
        }

        /// <summary>
        /// 仅在成功时继续；超时与设备错误（0x10–0x13）已由 MainViewModel 记录，这里只结束升级
        /// </summary>
        private void OnBlockCompleted(BmsRequestResult result, int acknowledged)
        {
            if (!IsUpgrading)
            {
                return;
            }
            if (result.State != BmsRequestState.Success)
            {
                IsUpgrading = false;
                return;
            }
            // Long arithmetic avoids overflow for large files. Example: 256 of 300 bytes
            // acknowledged gives 25600 / 300 = 85.
            Progress = (int)(acknowledged * 100L / _fileData.Length);
            SendBlock(acknowledged);
        }

        private void RunOnUi(Action action)
        {
            Dispatcher dispatcher = Application.Current != null ? Application.Current.Dispatcher : null;
            // With no dispatcher, or one shutting down, the action is dropped, which also ends the
            // chain.
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return;
            }
            // BeginInvoke queues the action without blocking the serial or timer thread that
            // completed the request.
            dispatcher.BeginInvoke(action);
        }
    }
}
