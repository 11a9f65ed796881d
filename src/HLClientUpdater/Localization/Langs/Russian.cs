/*
 * Supplies the Russian text for the updater's interface: a static dictionary maps identifier keys
 * to display strings and is built on the first lookup, while helper methods report the language's
 * native and English names and whether a locale identifier selects it. Callers only need
 * GetTranslatedString, which runs Init itself, so no separate setup call is required.
 */
using System.Collections.Generic;
using HLClientUpdater.Localization;

namespace HLClientUpdater.Localization.Langs
{
    public static class Russian
    {
        /// <summary>
        /// Stays null until the first lookup; Init then creates and fills it once, and after that
        /// it is only read.
        /// </summary>
        private static Dictionary<string, string> Data;

        /// <summary>
        /// Dictionary.Add throws ArgumentException on a repeated key, so each identifier may appear
        /// only once here and this method must run only once per dictionary.
        /// </summary>
        private static void FillData()
        {
            Data.Add("MFRM: UPDATE OPTIONS", "Параметры обновления");
            Data.Add("MFRM: SELECT GAMES", "Выберите игры, которые следует обновить:");
            Data.Add("MFRM: CREATE BACKUP", "Сохранять исходные файлы");
            Data.Add("MFRM: UPDATE CUSTOM", "Сохранять пользовательские файлы (модели, звуки и тд)");
            Data.Add("MFRM: UPDATE ALL", "Обновлять все файлы");
            Data.Add("MFRM: NEXT", "Далее ->");
            Data.Add("MFRM: PREV", "<- Назад");
            Data.Add("MFRM: TAB GAMES", "Список игр");
            Data.Add("MFRM: TAB UPDATE", "Обновление");
            Data.Add("MFRM: GAMEPATH", "Директория игры:");
            Data.Add("MFRM: NFILESTOUPDATE", "Всего файлов к обновлению:");
            Data.Add("MFRM: DLSIZE", "Требуется скачать:");
            Data.Add("MFRM: SPACENEEDED", "Требуется места на диске:");
            Data.Add("MFRM: SPACEFREE", "Свободно на диске:");
            Data.Add("PF: STOP", "Отмена");
            Data.Add("INIT: INITIALIZATION", "Инициализация...");
            Data.Add("INIT: INITIALIZING", "Инициализация...");
            Data.Add("INIT: CONNECTING", "Подключение к серверам...");
            Data.Add("INIT: DONE", "Готово.");
            Data.Add("INIT: DOWNLOADING UPDATER", "Выполняется обновление...");
            Data.Add("INIT: UPDAVAIL CAPTION", "Обнаружены новые версии установленных игр. Хотите провести обновление?");
            Data.Add("INIT: UPDAVAIL TITLE", "Автообновление");
            Data.Add("PREP: PROGRESS", "Подготовка к обновлению...");
            Data.Add("PREP: RECVDATA", "Получение информации об обновлении...");
            Data.Add("PREP: NOTHINGTOUPDATE", "Не было найдено обновлеямых файлов\nПроверьте, выбраны ли игры в списке");
            // This entry and the next contain a {0} placeholder that the caller must fill, for
            // instance with string.Format and the package name.
            Data.Add("PREP: PKGLOADFAIL", "Ошибка при получении данных: информация о пакете '{0}' недоступны");
            Data.Add("PREP: SRCLOADFAIL", "Ошибка при получении данных: данные о файлах пакета '{0}' недоступны");
            Data.Add("PREP: BUILDINGFILELIST", "Построение списка файлов...");
            Data.Add("PREP: CHECKINGFILES", "Проверка файлов...");
            Data.Add("PREP: ALREADYUPD", "Ваша игра уже обновлена до последней версии!");
            Data.Add("UPD: CREATINGBACKUP", "Выполняется резервное копирование старых файлов...");
            Data.Add("UPD: UPDATING", "Выполняется обновление файлов...");
            Data.Add("UPD: POSTUPDATE", "Завершение...");
            Data.Add("UPD: SUCCESS", "Выбранные игры успешно обновлены!");
            Data.Add("UPD: HEADER", "Обновление...");
        }

        private static void Init()
        {
            // This guard makes the filling happen only once; without it a second lookup would
            // re-add existing keys and throw.
            if (Data != null) return;

            Data = new Dictionary<string, string>();

            FillData();
        }

        public static string GetTranslatedString(string ident)
        {
            Init();

            string result = null;

            // On a missing key TryGetValue sets result to null, so an unknown identifier returns
            // null rather than throwing; a null ident throws ArgumentNullException instead.
            Data.TryGetValue(ident, out result);

            return result;
        }

        public static string GetLangName()
        {
            return "Русский";
        }

        public static string GetLangNameEng()
        {
            return "Russian";
        }

        /// <summary>
        /// Returns true for exactly one locale identifier, 1049; every other value gives false.
        /// </summary>
        public static bool IsLCIDSupported(int LCID)
        {
            return LCID == 1049;
        }
    }
}
