/*
 * Checks whether a control's own window is the one currently under a screen point, and supplies
 * the launcher's Russian interface texts. Native calls the Win32 WindowFromPoint and compares the
 * returned handle with the control's handle. Localizer looks up texts by key in a fixed
 * dictionary, fills in placeholders through string.Format, and builds a count of mods with the
 * correct Russian plural form. Both classes are static and keep no state that changes.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PriveRex.Ui
{
    internal static class Native
    {
        /// <summary>
        /// Sequential layout lays out X and then Y as two 32-bit ints, the same as the Win32 POINT.
        /// This lets the struct be passed by value to WindowFromPoint.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X; public int Y; }

        // Точный хит-тест курсора по «верхнему окну в z-порядке», как делает обычная WinForms‑кнопка.
        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(POINT p);

        // Окно контрола лежит «под курсором» (точка в экранных координатах)?
        public static bool IsUnderCursor(Control c, Point screen)
        {
            // Reading c.Handle would create the handle if none exists yet. Returning early keeps
            // this query from creating a window as a side effect.
            if (!c.IsHandleCreated) return false;
            // WindowFromPoint returns the deepest visible child window at that point. If a child
            // control covers the point, the parent's check is therefore false. Any exception from
            // the call or from reading the handle, such as one from a disposed control, is treated
            // as not under the cursor.
            try { return WindowFromPoint(new POINT { X = screen.X, Y = screen.Y }) == c.Handle; }
            catch { return false; }
        }
    }

    // Тексты интерфейса на русском.
    internal static class Localizer
    {
        /// <summary>
        /// Keys are compared with the default case-sensitive comparer. Entries containing {0} are
        /// composite format strings meant for TranslateFormat, not for Translate.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> Texts = new()
        {
            ["play"] = "Играть",
            ["update"] = "Обновить",
            ["installLauncherAndMods"] = "Установить лаунчер и моды",
            ["installing"] = "Установка…",
            ["launcherInstallPath"] = "Папка установки лаунчера (фиксирована)",
            ["launcherInstallHint"] = "будет установлено в эту папку",
            ["installFailed"] = "Не удалось установить лаунчер: {0}",
            ["checking"] = "Проверка…",
            ["launching"] = "Запуск…",
            ["gameRunning"] = "Игра запущена",
            ["ping"] = "Пинг: {0} мс",
            ["pingGreat"] = "(идеальное соединение)",
            ["pingGood"] = "(хорошее соединение)",
            ["pingOk"] = "(играть можно, но могут наблюдаться задержки)",
            ["pingBad"] = "(плохое соединение — игра может быть некомфортной)",
            ["closeGame"] = "Закрыть",
            ["closing"] = "Игра закрывается…",
            ["retry"] = "Повторить",
            ["pickFolder"] = "Указать папку игры",
            ["updateNeeded"] = "Необходимо загрузить обновление ({0} Мб)",
            // Отдельная строка для самообновления.
            ["updateNeededLauncher"] = "Необходимо загрузить обновление для лаунчера ({0} Мб)",
            ["updateNeededMods"] = "Необходимо загрузить обновление для модов ({0} Мб)",
            ["settings"] = "настройки",
            ["news"] = "новости",
            ["newsTitle"] = "последние новости и обновления",
            ["gotIt"] = "Понятно",
            ["newsLoading"] = "Загрузка…",
            ["noNews"] = "Новостей пока нет",
            ["newsFailed"] = "Не удалось загрузить новости",
            ["back"] = "назад",
            ["removeAll"] = "Удалить модификации и лаунчер",
            ["removeConfirm"] = "Нажми ещё раз для удаления",
            ["removeFailed"] = "Не удалось удалить: {0}",
            ["folderLabel"] = "Папка с игрой в Steam",
            ["changeFolder"] = "Изменить папку",
            ["mods"] = "Моды",
            // Слово «моды» в прозе.
            ["modsLink"] = "моды",
            ["openLauncherFolder"] = "Открыть папку с модами и лаунчером",
            ["modsHint"] = "Обязательные моды нужны для игры на сервере и не отключаются.\nДополнительные можно включить — изменения применятся при следующем запуске игры.",
            ["modsUnavailable"] = "Список модов появится после проверки обновлений",
            // Подтверждение включения мода.
            ["enableTitle"] = "Ты уверен(а)?",
            ["enableYes"] = "Да, включай",
            ["enableCancel"] = "Отмена",
            ["modToggleFailed"] = "Не удалось переключить мод: {0}",
            ["modsHidden"] = "И ещё {0} (исправления, библиотеки и зависимости)",
            ["noFolder"] = "Папка не выбрана",
            ["notFound"] = "Valheim не найден — укажи папку с игрой",
            ["badFolder"] = "В этой папке нет Valheim",
            ["offline"] = "Нет связи с сервером обновлений. Проверь интернет и нажми «Повторить».",
            ["noSteam"] = "Steam не найден",
            ["needAdmin"] = "Запусти лаунчер от имени администратора",
            ["launchCancelled"] = "Запуск отменён",
            ["serverOnline"] = "Подключение доступно",
            ["serverOffline"] = "Сервер недоступен",
            ["serverUnreachable"] = "Сервер не отвечает",
            ["currentOnline"] = "Текущий онлайн:",
            ["maintenance"] = "Вероятно, ведутся технические работы",
            ["selfUpdateFailed"] = "Не удалось обновить лаунчер: {0}",
            ["myStats"] = "статистика",
            // Отзыв и удаление.
            ["fbTitleFirst"] = "Поделись впечатлением",
            ["fbTitleUninstall"] = "Напоследок пара слов?",
            ["fbSubFirst"] = "Расскажи, что понравилось, а что можно улучшить. Мы читаем каждый отзыв, быстро рассматриваем его и обязательно учитываем.",
            ["fbSubUninstall"] = "Расскажи, что не устроило или что можно улучшить. Каждый отзыв мы читаем лично и рассматриваем в первую очередь.",
            ["fbDiscord"] = "Если хочешь, чтобы мы связались с тобой, оставь в отзыве свой Discord.",
            ["fbHintFirst"] = "Что не зашло, чего не хватило, что показалось неудобным…",
            ["fbHintUninstall"] = "Что тебя не устроило? Любая мелочь поможет…",
            // Дополнительные тексты страницы отзыва и экрана подтверждения удаления.
            ["fbSend"] = "Оставить отзыв",
            ["fbSkip"] = "Пропустить",
            ["fbDelete"] = "Удалить",
            ["fbChanged"] = "Я передумал",
            ["fbEmpty"] = "Заполни, пожалуйста, поле отзыва",
            ["fbFailed"] = "Не удалось отправить. Проверь интернет и попробуй ещё раз",
            ["fbThanks"] = "Спасибо за отзыв!",
            ["fbThanksSub"] = "Мы обязательно его прочитаем и рассмотрим в ближайшее время.",
            ["fbConfirmTitle"] = "Значит, точно удаляем?",
            ["fbConfirmSub"] = "Моды и лаунчер будут удалены с компьютера. Персонаж и мир хранятся на сервере, с ними ничего не случится.",
            ["gameNotStarted"] = "Игра не запустилась. Проверь, что Steam запущен, и попробуй снова.",
        };

        /// <summary>
        /// An unknown key returns the key itself, so a missing text shows its key name instead of
        /// throwing. A null key still throws from TryGetValue.
        /// </summary>
        public static string Translate(string key) => Texts.TryGetValue(key, out var v) ? v : key;
        /// <summary>
        /// For example, ("ping", 42) gives "Пинг: 42 мс". An unknown key becomes the format string
        /// itself. Passing fewer arguments than the text has placeholders makes string.Format throw
        /// FormatException.
        /// </summary>
        public static string TranslateFormat(string key, params object[] args) => string.Format(Translate(key), args);

        // Склонение «мод»: 1 мод, 2 мода, 5 модов, 21 мод, 22 мода, 25 модов.
        public static string ModsCount(int n)
        {
            // m is the last digit and h is the last two digits; the teens 11–14 take "модов". For
            // example, 11 gives m=1 and h=11, which is "модов". 22 gives m=2 and h=22, which is
            // "мода". 112 gives m=2 and h=12, which is excluded, so it is "модов". A negative n
            // gives negative remainders, so it and zero always fall through to "модов".
            int m = n % 10, h = n % 100;
            string word = (m == 1 && h != 11) ? "мод"
                        : (m >= 2 && m <= 4 && (h < 12 || h > 14)) ? "мода" : "модов";
            // The number is kept in the result, followed by one space and the chosen word.
            return $"{n} {word}";
        }
    }
}
