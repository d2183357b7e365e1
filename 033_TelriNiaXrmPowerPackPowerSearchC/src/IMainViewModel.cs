namespace TelriNia.Xrm.PowerPack.PowerSearchConfiguration
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Json;
    using System.Collections.ObjectModel;
    using Xrm.PowerPack.ReadingPane;

    /// <summary>
    /// Интерфейс конфигурации плагина PowerSearch.
    /// </summary>
    public interface IMainViewModel
    {
        /// <summary>
        /// ModelView для UserControl-а SetupView.
        /// </summary>
        SetupViewModel SetupViewModel { get; set; }

        /// <summary>
        /// Доступность настроек. Включается или отключается во время выполнения любой асинхронной процедуры.
        /// </summary>
        bool IsBusy { get; set; }

        /// <summary>
        /// Вид лицензии. TRUE - показать секцию платежей, иначе FALSE.
        /// </summary>
        bool ShowPaymentSection { get; }

        /// <summary>
        /// Статус асинхронной процедуры.
        /// </summary>
        string Progress { get; set; }

        /// <summary>
        /// Информация о регистрации.
        /// </summary>
        string Status { get; }

        /// <summary>
        /// Выбранная сущность для ассоциации.
        /// </summary>
        ConfigSearch SelectedSearchFor { get; set; }

        /// <summary>
        /// Атрибуты выбранной сущности.
        /// </summary>
        ObservableCollection<ConfigAttribute> SelectedSearchForAttributes { get; }

        /// <summary>
        /// Доступные сущности из файла entities.xml.
        /// </summary>
        ObservableCollection<ConfigEntity> AvailableEntities { get; }

        /// <summary>
        /// Конфигурируемые сущности по которым производится поиск
        /// </summary>
        ObservableCollection<ConfigSearch> ConfigSearchList { get; }

        /// <summary>
        /// Объект с данными регистрации.
        /// </summary>
        PowerPackRegistration Registration { get; }

        /// <summary>
        /// Конфигурация основных сущностей.
        /// </summary>
        ReadingPaneConfigViewModel ReadingPane { get; }

        /// <summary>
        /// Событие на измение атрибутов в таблицах сопоставления.
        /// </summary>
        event EventHandler AttributeListChanged;
        /// <summary>
        /// Lets the view model pass messages to the screen without depending on a concrete view
        /// type.
        /// </summary>
        event ViewModelMessageEventHandler ViewModelMessage;

        /// <summary>
        /// Добавляет пустой атрибут в "сопоставления атрибутов".
        /// </summary>
        void AddEmptySearchField();

        /// <summary>
        /// Добавляет пустую связку сущностей в "по каким сущностям производить поиск".
        /// </summary>
        void AddEmptySearchFor();
        /// <summary>
        /// Removes the attribute last passed to SetSelectedAttribute from the mapping list.
        /// </summary>
        void DeleteSelectedAttribute();

        /// <summary>
        /// Удаляет сущность которая была выбрана в "вывожу информацию согласно сущностям"
        /// </summary>
        void DeleteSelectedSearchFor();

        /// <summary>
        /// Called with the search entry whose icon failed to load, so that entry can be handled
        /// without stopping the rest of the list.
        /// </summary>
        void ImageLoadingFailed(ConfigSearch configSearch);

        /// <summary>
        /// Sets up the view model's state. Implementations are expected to be called once before
        /// the other members are used.
        /// </summary>
        void Initialize();

        /// <summary>
        /// Подгружает информацию о регистрации.
        /// </summary>
        void RetrieveRegistration();

        /// <summary>
        /// Сохраняет конфигурации и закрывает конфигурацию.
        /// </summary>
        void SaveConfig();

        /// <summary>
        /// Выбранный атрибут.
        /// </summary>
        /// <param name="selectedAttribute"></param>
        void SetSelectedAttribute(ConfigAttribute selectedAttribute);

        /// <summary>
        /// Выбранная сущность.
        /// </summary>
        /// <param name="selectedEntity"></param>
        void SetSelectedEntity(ConfigEntity selectedEntity);

        /// <summary>
        /// Sends the registration details held in Registration.
        /// </summary>
        void Submit();

        /// <summary>
        /// Создаёт xml-формат из конфигурации плагина.
        /// </summary>
        /// <returns>xml-строка</returns>
        string ToXml();

        /// <summary>
        /// Отключает все события Textbox и RadioButton.
        /// Может помочь при освобождении памяти для окна конфигурации
        /// </summary>
        void Unsubscribe();
    }
}
