    /*
     * Reassembles framed packets from a stream of single bytes and sends each one, by its command
     * byte, to a handler that decodes float fields and raises an event. ProtocolBuilder takes one
     * byte per call. A start marker resets the frame, 0x2f marks the next byte as complemented,
     * and the end marker passes the shared Package buffer to RaiseProtocolCmd. RaiseProtocolCmd
     * looks up the command in the table that the constructor builds. Package is reused between
     * frames and never cleared, and each handler reads fixed offsets from it before the next byte
     * arrives.
     */
    using System.Collections.Generic;
    using System;

    namespace MEASapp
    {
        public class RFDevice
        {
            /// <summary>
            /// Values are stored as Delegate and cast back to _ProtocolCmd at dispatch, so every
            /// entry must be of that type.
            /// </summary>
            private Dictionary<byte, Delegate> protocol = new Dictionary<byte, Delegate>();
            /// <summary>
            /// DataSize is a const, so it can be used here even though it is declared below. The
            /// buffer holds at most 20 unescaped frame bytes.
            /// </summary>
            public byte[] Package = new byte[DataSize];
            private const int DataSize = 20;
            /// <summary>
            /// isPackage is true between a start marker and the next end marker. StepIndex is the
            /// next write position, and isDLE means the previous byte was 0x2f.
            /// </summary>
            private bool isPackage;
            private int StepIndex;
            private bool isDLE;

            //События - штуки которые ловит интерфейс окна.
            public event _ReturnListOfDstsFloat showStob;
            public event ReadyStatus onReadyStatus;
            public event ReadyStatus showError;
            public event ReadyStatus onStopEstimate;
            public event b_UpdateStatus OnStatusUpdate;
            public event UpdateStatus OnDistanceUpdate;
            public event UpdateStatus OnRefreshLable;
            public event UpdateDstTime UpdateDstAndTime;
            public event _ParseLaserRequest ParseLaserRequest;
            public event _ReturnDstFloat RepeatEstimateHandleEvent;

            public RFDevice()
            {
                // Dictionary.Add throws on a duplicate key, so registering the same command byte
                // twice fails at construction.
                protocol.Add(0x01, new _ProtocolCmd(RequestStatus));
                protocol.Add(0x04, new _ProtocolCmd(RequestDistance));
                protocol.Add(0x08, new _ProtocolCmd(DoLaserManage));
                protocol.Add(0x0C, new _ProtocolCmd(DoEstAndTimeOut));
                protocol.Add(0x0F, new _ProtocolCmd(DoEstAndPowerOut));
                protocol.Add(0x0B, new _ProtocolCmd(RepeateEstimateHandle));
                protocol.Add(0x0A, new _ProtocolCmd(TemperatureHandle));
                protocol.Add(0x20, new _ProtocolCmd(ChangePrintStateHandle));
                protocol.Add(0x3F, new _ProtocolCmd(StrobResponseHandle));
                protocol.Add(0x80, new _ProtocolCmd(ErrorResponseHandle));
                protocol.Add(0xAB, new _ProtocolCmd(StopEstimateHandle));
            }

            //Получает массив байт начинающийся с заголовка и заканчивающийся в конце
            //Генерирует событие
            private void RaiseProtocolCmd(byte cmd, byte[] pkg)
            {
                // A command byte with no entry is dropped without notice.
                if (protocol.ContainsKey(cmd))
                    ((_ProtocolCmd)protocol[cmd])?.Invoke(pkg);
            }
            //Проверка включения лазера - разбор пакета
            private void RequestStatus(byte[] pkg)
            {
                if (OnStatusUpdate != null)
                {
                    // onReadyStatus fires only when pkg[2] is 0x01, and only if OnStatusUpdate
                    // also has a subscriber.
                    byte[] data = { pkg[2], pkg[3] };
                    OnStatusUpdate(data);
                    if (onReadyStatus != null && pkg[2] == 0x01)
                        onReadyStatus();
                }
            }
            //Расчет дистанции
            private void RequestDistance(byte[] pkg)
            {
                // BitConverter reads it in machine byte order.
                byte[] buf = { pkg[2], pkg[3], pkg[4], pkg[5] };
                if (OnDistanceUpdate != null)
                    OnDistanceUpdate(BitConverter.ToSingle(buf, 0).ToString());
            }
            //Старт оценки дистанции или выключение лазера
            private void DoEstAndTimeOut(byte[] pkg)
            {
                if (UpdateDstAndTime != null)
                {
                    // The float from pkg[6..9] is passed as the first argument and the float from
                    // pkg[2..5] as the second.
                    byte[] buf = { pkg[2], pkg[3], pkg[4], pkg[5] };
                    byte[] buf_t = { pkg[6], pkg[7], pkg[8], pkg[9] };
                    UpdateDstAndTime(BitConverter.ToSingle(buf_t, 0).ToString(), BitConverter.ToSingle(buf, 0).ToString());
                }
            }
            //Старт оценки дистанции, измерения мощности и выключение лазера
            private void DoEstAndPowerOut(byte[] pkg)
            {
                if (UpdateDstAndTime != null)
                {
                    // Decodes exactly like DoEstAndTimeOut and raises the same event, so
                    // subscribers can't tell the two commands apart.
                    byte[] buf = { pkg[2], pkg[3], pkg[4], pkg[5] };
                    byte[] buf_t = { pkg[6], pkg[7], pkg[8], pkg[9] };
                    UpdateDstAndTime(BitConverter.ToSingle(buf_t, 0).ToString(), BitConverter.ToSingle(buf, 0).ToString());
                }
            }
            //Статус лазера (запрос статуса или -+0.5В)
            private void DoLaserManage(byte[] pkg)
            {
                // The whole package is passed on unchanged, so the subscriber reads its own
                // offsets.
                if (ParseLaserRequest != null) ParseLaserRequest(pkg);
            }
            //Периодические оценки дистанции
            private void RepeateEstimateHandle(byte[] pkg)
            {
                byte[] buf = { pkg[2], pkg[3], pkg[4], pkg[5] };
                // Unlike the other handlers, this one passes the float itself rather than its
                // text.
                if (RepeatEstimateHandleEvent != null) RepeatEstimateHandleEvent(BitConverter.ToSingle(buf, 0));
            }
            //Запрос температуры
            private void TemperatureHandle(byte[] pkg)
            {
                byte[] buf = { pkg[2], pkg[3], pkg[4], pkg[5] };
                if (OnRefreshLable != null)
                    OnRefreshLable(BitConverter.ToSingle(buf, 0).ToString());
            }
            //Изменение режима оценки дистанции
            private void ChangePrintStateHandle(byte[] pkg)
            {
                // Decodes exactly like TemperatureHandle and raises the same OnRefreshLable event.
                byte[] buf = { pkg[2], pkg[3], pkg[4], pkg[5] };
                if (OnRefreshLable != null)
                    OnRefreshLable(BitConverter.ToSingle(buf, 0).ToString());
            }
            //Полная оценка дистанции
            private void StrobResponseHandle(byte[] pkg)
            {
                // Three consecutive floats from pkg[2..13] are collected in package order.
                List<float> buffer = new List<float>();
                byte[] buf1 = { pkg[2], pkg[3], pkg[4], pkg[5] };
                byte[] buf2 = { pkg[6], pkg[7], pkg[8], pkg[9] };
                byte[] buf3 = { pkg[10], pkg[11], pkg[12], pkg[13] };
                buffer.Add(BitConverter.ToSingle(buf1, 0));
                buffer.Add(BitConverter.ToSingle(buf2, 0));
                buffer.Add(BitConverter.ToSingle(buf3, 0));
                if (showStob != null)
                    showStob(buffer);
            }
            //Команда оценки с отсутствием эхо
            private void ErrorResponseHandle(byte[] pkg)
            {
                // The package contents are ignored; receiving the command byte is enough to raise
                // the event.
                if (showError != null)
                    showError();
            }
            //Остановка непрерывной оценки
            private void StopEstimateHandle(byte[] pkg)
            {
                if (onStopEstimate != null)
                    onStopEstimate();
            }

            //Разделение байт в буфере на пакеты
            public void ProtocolBuilder(byte item)
            {
                // A start marker in the middle of a frame restarts it and discards the partial
                // bytes, but isDLE is left as it is.
                if (item == 0x24)
                {
                    isPackage = true;
                    StepIndex = 0;
                    return;
                }
                // The end marker dispatches the open frame. Package[0] is the first byte after
                // the start marker and Package[1] the command.
                if (item == 0x3b)
                {
                    // An end marker with no open frame is ignored. Handlers run synchronously, so
                    // they read Package before the next byte can overwrite it.
                    if (isPackage)
                        RaiseProtocolCmd(Package[1], Package);
                    isPackage = false;
                    return;
                }
                // The escape byte is recognised even outside a frame, and it applies to the next
                // data byte.
                if (item == 0x2f)
                {
                    isDLE = true;
                    return;
                }
                if (isPackage)
                {
                    // Bytes beyond 20 are dropped, but the frame is still dispatched at its end
                    // marker. A body of 25 bytes keeps only its first 20.
                    if (StepIndex >= Package.Length)
                    {
                        isDLE = false;
                        return;
                    }
                    if (isDLE)
                    {
                        // Undoes the sender's escaping: 0x2f followed by 0xdb is stored as 0x24.
                        Package[StepIndex] = (byte)(~item);
                        isDLE = false;
                    }
                    else
                        Package[StepIndex] = item;

                    StepIndex++;
                }
            }
        }
    }
