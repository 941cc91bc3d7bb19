using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WELVOLIA.Api
{
    /// <summary>
    /// Канал отправки текстового сообщения по турецкому номеру.
    /// </summary>
    public interface IMessageSender
    {
        /// <summary>
        /// Shown to people, so it names the provider rather than identifying the channel in code.
        /// </summary>
        string Name { get; } // человекочитаемое имя: "SMSC.ru", "SMS.ru"...
        /// <summary>
        /// False means the channel is only a stub or test and never reaches a real number.
        /// </summary>
        bool Live { get; } // есть ли отправка на реальный номер (false - только заглушка/тест)

        /// <summary>
        /// The phone is a Turkish number; the outcome comes back as a SendResult, with cancellation
        /// through the token.
        /// </summary>
        Task<SendResult> SendAsync(string phone, string text, CancellationToken ct);

        // Проверяет ВСЕ параметры одним реальным запросом к провайдеру (логин/пароль/ключ/IP/подпись).
        // HTTP 200 не гарантирует смысла тела ("Ok" приходит и при криво введённом ключе SMS.ru) -
        // вот почему тест разбирает тело, а не только код.
        Task<SendResult> VerifyAsync(CancellationToken ct);
    }
}
