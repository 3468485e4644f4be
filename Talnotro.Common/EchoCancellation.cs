using System;

namespace Talnotro.Common
{
    /// <summary>
    /// Эхоподавление
    /// </summary>
    public class EchoCancellation
    {
        /// <summary>
        /// Передатчик
        /// </summary>
        private AudioVideoTransmissionSender sender;
        /// <summary>
        /// Приемник
        /// </summary>
        private AudioVideoTransmissionReceiver receiver;
        /// <summary>
        /// Эхоподавление включено или выключено
        /// </summary>
        private bool isEnabled;
        /// <summary>
        /// Передатчик говорит
        /// </summary>
        private bool isSenderTalking;
        /// <summary>
        /// Приемник говорит
        /// </summary>
        private bool isReceiverTalking;
        /// <summary>
        /// Задержка перед включением подавления
        /// </summary>
        private int muteDelayCounter;
        /// <summary>
        /// Задержка перед отключением подавления
        /// </summary>
        private int unmuteDelayCounter;

        /// <summary>
        /// Сконструировать эхоподавление
        /// </summary>
        /// <param name="sender">Передатчик</param>
        /// <param name="receiver">Приемник</param>
        public EchoCancellation(AudioVideoTransmissionSender sender, AudioVideoTransmissionReceiver receiver)
        {
            // подключаем передатчик...
            this.sender = sender;
            this.sender.AmplitudeChanged += OnSenderAmplitudeChanged;
            // подключаем приемник...
            this.receiver = receiver;
            this.receiver.TransmissionStarted += OnTransmissionStarted;
            this.receiver.TransmissionFinished += OnTransmissionFinished;
            this.receiver.AmplitudeChanged += OnReceiverAmplitudeChanged;
        }

        /// <summary>
        /// Уровень тишины у передатчика (громкость звука микрофона)
        /// </summary>
        public int SenderThreshold { get; set; }
        /// <summary>
        /// Уровень тишины у приемника (громкость принимаемого звука)
        /// </summary>
        public int ReceiverThreshold { get; set; }
        /// <summary>
        /// Громкость, на которую приглушается приемник во время говора передатчика
        /// </summary>
        public int MuteVolume { get; set; }
        /// <summary>
        /// Задержка перед приглушением приемника после того, как приемник замолчал
        /// </summary>
        public int MuteDelay { get; set; }
        /// <summary>
        /// Задержка перед восстановлением громкости приемника после конца говора передатчика
        /// </summary>
        public int UnmuteDelay { get; set; }

        /// <summary>
        /// Вызывается при начале передачи
        /// </summary>
        private void OnTransmissionStarted(object sender, EventArgs e)
        {
            isEnabled = true;
            isSenderTalking = false;
            isReceiverTalking = false;
            muteDelayCounter = 0;
            unmuteDelayCounter = 0;
        }

        /// <summary>
        /// Вызывается при окончании передачи
        /// </summary>
        private void OnTransmissionFinished(object sender, EventArgs e)
        {
            isEnabled = false;
            // восстанавливаем громкость приемника
            receiver.SoundVolume = 100;
        }

        /// <summary>
        /// Отслеживание громкости передатчика
        /// </summary>
        private void OnSenderAmplitudeChanged(object sender, AmplitudeChangedEventArgs e)
        {
            if (isEnabled)
            {
                // если передатчик начал громко говорить...
                if (!isSenderTalking && e.Amplitude > SenderThreshold)
                {
                    // начинаем приглушение приемника
                    isSenderTalking = true;
                    unmuteDelayCounter = 0;
                    // если приемник не говорит, то приглушаем его сразу
                    if (!isReceiverTalking)
                    {
                        muteDelayCounter = 0;
                        receiver.SoundVolume = MuteVolume;
                    }
                }
                // иначе, если передатчик замолчал...
                else if (isSenderTalking && e.Amplitude < SenderThreshold)
                {
                    // прекращаем приглушение приемника
                    isSenderTalking = false;
                    if (!isReceiverTalking)
                    {
                        muteDelayCounter = 0;
                        unmuteDelayCounter = UnmuteDelay;
                    }
                    else
                    {
                        unmuteDelayCounter = 0;
                    }
                }
                // иначе, если передатчик продолжает молчать и необходимо включить приемник...
                else if (unmuteDelayCounter > 0)
                {
                    // идет отсчет задержки перед включением громкости приемника
                    unmuteDelayCounter -= e.Length;
                    // если задержка вышла...
                    if (unmuteDelayCounter <= 0)
                    {
                        // включаем громкость приемника
                        receiver.SoundVolume = 100;
                    }
                }
            }
        }

        /// <summary>
        /// Отслеживание громкости приемника
        /// </summary>
        private void OnReceiverAmplitudeChanged(object sender, AmplitudeChangedEventArgs e)
        {
            if (isEnabled)
            {
                // если приемник начал громко говорить...
                if (!isReceiverTalking && e.Amplitude > ReceiverThreshold)
                {
                    // прекращаем приглушение приемника
                    isReceiverTalking = true;
                    muteDelayCounter = 0;
                    if (isSenderTalking || unmuteDelayCounter > 0)
                    {
                        unmuteDelayCounter = 0;
                        receiver.SoundVolume = 100;
                    }
                }
                // иначе, если приемник замолчал...
                else if (isReceiverTalking && e.Amplitude < ReceiverThreshold)
                {
                    // начинаем приглушение приемника
                    isReceiverTalking = false;
                    if (isSenderTalking || unmuteDelayCounter > 0)
                    {
                        unmuteDelayCounter = 0;
                        muteDelayCounter = MuteDelay;
                    }
                    else
                    {
                        muteDelayCounter = 0;
                    }
                }
                // иначе, если приемник продолжает молчать и необходимо заглушить приемник...
                else if (muteDelayCounter > 0)
                {
                    // идет отсчет задержки перед приглушением приемника
                    muteDelayCounter -= e.Length;
                    // если задержка вышла...
                    if (muteDelayCounter <= 0)
                    {
                        // заглушаем приемник
                        receiver.SoundVolume = MuteVolume;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Параметры эхоподавления
    /// </summary>
    public class EchoCancellationParameters
    {
        /// <summary>
        /// Пороговый уровень громкости приемника
        /// </summary>
        public int ReceiverThreshold { get; set; }
        /// <summary>
        /// Громкость во время подавления
        /// </summary>
        public int MuteVolume { get; set; }
        /// <summary>
        /// Задержка перед включением подавления
        /// </summary>
        public int MuteDelay { get; set; }
        /// <summary>
        /// Задержка перед выключением подавления
        /// </summary>
        public int UnmuteDelay { get; set; }
    }
}
