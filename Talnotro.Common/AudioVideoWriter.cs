using System;
using System.IO;
using System.Threading.Tasks;
using System.Diagnostics;

namespace Talnotro.Common
{
    /// <summary>
    /// Класс для записи телефонных звонков и видеоконференций в файл в формате MP4
    /// </summary>
    public class AudioVideoWriter
    {
        /// <summary>
        /// Путь и основное имя файла
        /// </summary>
        private string path;
        /// <summary>
        /// Поток для записи звука
        /// </summary>
        private FileStream audioStream;
        /// <summary>
        /// Поток для записи видео
        /// </summary>
        private FileStream videoStream;
        /// <summary>
        /// Длительность одного кадра в секундах
        /// </summary>
        private double videoFrameDuration;
        /// <summary>
        /// Время в секундах, записанное в аудио-поток.
        /// Это сумма длительностей всех записанных аудио-блоков (сэмплов).
        /// </summary>
        private double audioTime;
        /// <summary>
        /// Время в секундах, записанное в видео-поток.
        /// Это сумма длительностей всех записанных видео-кадров.
        /// </summary>
        private double videoTime;
        /// <summary>
        /// Номер кадра
        /// </summary>
        private int videoFrameNumber;

        /// <summary>
        /// Начать запись
        /// </summary>
        /// <param name="path">Путь к директории записи</param>
        /// <param name="fps">Число кадров в секунду</param>
        public void Start(string path, double fps)
        {
            // создаём директорию
            Directory.CreateDirectory(path);
            // определяем имя файла
            this.path = Path.Combine(path, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            // создаём потоки для записи звука и видео
            this.audioStream = File.Create(this.path + "_audio.tmp");
            this.videoStream = File.Create(this.path + "_video.tmp");
            // высчитываем длительность одного кадра
            this.videoFrameDuration = 1.0 / fps;
        }

        /// <summary>
        /// Закончить запись
        /// </summary>
        public void Stop()
        {
            // закрываем потоки записи звука и видео
            if (this.audioStream != null)
            {
                this.audioStream.Close();
                this.audioStream = null;
            }
            if (this.videoStream != null)
            {
                this.videoStream.Close();
                this.videoStream = null;
            }
        }

        /// <summary>
        /// Строго говоря, FFmpeg сам определяет тип входного потока,
        /// поэтому параметры -f alaw, -f h264 можно опустить,
        /// но лучше это сделать, чтобы ограничить возможность аномалий.
        /// -ac 1 означает один звуковой канал (моно).
        /// -ar 22050 — частота оцифровки звука.
        /// -c:v copy означает перекодирование видео без потерь, т.е. "как есть".
        /// -c:a aac означает перекодирование звука в AAC, которое выполняет FFmpeg.
        /// </summary>
        public async Task ConvertToMp4Async()
        {
            string arguments = string.Format
            (
                "-y -f alaw -ac 1 -ar 22050 -i \"{0}_audio.tmp\" -f h264 -i \"{0}_video.tmp\" -c:a aac -c:v copy -strict -2 \"{0}.mp4\"",
                this.path
            );
            var startInfo = new ProcessStartInfo(Properties.Settings.Default.FFmpegPath, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = System.Text.Encoding.Default,
                CreateNoWindow = true
            };
            var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            var tcs = new TaskCompletionSource<bool>();
            process.Exited += (sender, e) => tcs.TrySetResult(true);
            process.Start();
            await tcs.Task;
            // временные файлы удаляем, только если конвертация прошла успешно
            bool isConverted = process.ExitCode == 0;
            process.Close();
            if (isConverted)
            {
                File.Delete(this.path + "_audio.tmp");
                File.Delete(this.path + "_video.tmp");
            }
        }

        /// <summary>
        /// Записать аудио-фрейм в поток
        /// </summary>
        public async Task WriteAudioFrameAsync(double sampleTime, byte[] frame)
        {
            // если поток отстаёт (т.е. ранее записанное время audioTime меньше
            // времени сэмпла sampleTime), то заполняем его
            if (sampleTime > this.audioTime + 0.01)
            {
                // количество байт, которое необходимо дописать в выходной поток
                // для синхронизации время аудио-потока с временем начала записи
                long silenceLength = (long)((sampleTime - this.audioTime) * 22050);
                // заполняем выходной поток кодом тишины блоками не длиннее одной секунды
                var silenceFrame = new byte[(int)Math.Min(silenceLength, 22050L)];
                for (int i = 0; i < silenceFrame.Length; i++)
                {
                    silenceFrame[i] = 85;
                }
                long remaining = silenceLength;
                while (remaining > 0)
                {
                    int count = (int)Math.Min(remaining, silenceFrame.Length);
                    await this.audioStream.WriteAsync(silenceFrame, 0, count);
                    remaining -= count;
                }
                // увеличиваем время записи на длительность сгенерированного памяти блока
                this.audioTime += silenceLength / 22050.0;
            }
            // записываем блок в поток
            await this.audioStream.WriteAsync(frame, 0, frame.Length);
            // увеличиваем время записи на длительность записанного блока
            this.audioTime += frame.Length / 22050.0;
        }

        /// <summary>
        /// Записать видео-фрейм в поток
        /// </summary>
        public async Task WriteVideoFrameAsync(double sampleTime, byte[] frame)
        {
            // увеличиваем время записи до достижения времени записи времени текущего сообщения
            while (sampleTime > this.videoTime)
            {
                // записываем пустой h264 NALU-пакет 4+8=12 байт
                // 00 00 00 01 - открывающий заголовок
                // 41          - тип NALU
                byte[] silenceFrame = new byte[12];
                silenceFrame[3] = 1;
                silenceFrame[4] = 65;
                silenceFrame[5] = (byte)(154 | ((this.videoFrameNumber & 8) >> 3));
                silenceFrame[6] = (byte)((this.videoFrameNumber & 7) << 5);
                silenceFrame[7] = 42;
                silenceFrame[8] = 128;
                silenceFrame[9] = 7;
                silenceFrame[10] = 8;
                silenceFrame[11] = 192;
                await this.videoStream.WriteAsync(silenceFrame, 0, silenceFrame.Length);
                // обновляем данные о видео-потоке
                this.videoTime += this.videoFrameDuration;
                this.videoFrameNumber++;
            }
            // кадр короче заголовка NALU записать нельзя
            if (frame == null || frame.Length < 7)
            {
                return;
            }
            // записываем видео-кадр в поток
            if (frame[4] == 103 || frame[4] == 104)
            {
                // SPS и PPS записываем "как есть"
                await this.videoStream.WriteAsync(frame, 0, frame.Length);
                // для следующего видео-кадра (FX или IDR) в frame_num пишем 0
                this.videoFrameNumber = 0;
            }
            else
            {
                // FX или IDR пишем с заголовком (тип NALU сохраняем), содержащем номер текущего кадра frame_number
                byte[] frameHeader = new byte[7];
                frameHeader[3] = 1;
                frameHeader[4] = frame[4];
                frameHeader[5] = (byte)((frame[5] & (255 - 1)) | ((this.videoFrameNumber & 8) >> 3));
                frameHeader[6] = (byte)((frame[6] & 31) | ((this.videoFrameNumber & 7) << 5));
                await this.videoStream.WriteAsync(frameHeader, 0, frameHeader.Length);
                await this.videoStream.WriteAsync(frame, frameHeader.Length, frame.Length - frameHeader.Length);
                this.videoTime += this.videoFrameDuration;
                this.videoFrameNumber++;
            }
        }
    }
}
