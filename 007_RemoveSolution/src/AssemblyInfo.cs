using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// Общие сведения об этой сборке предоставляются следующим набором
// атрибутов. Изменение значений этих атрибутов позволяет изменить
// общие сведения, связанные со сборкой.
[assembly: AssemblyTitle("Telrinia.Xrm.PowerLastActivity.RemoveSolution")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Telrinia")]
[assembly: AssemblyProduct("Telrinia.Xrm.PowerLastActivity.RemoveSolution")]
[assembly: AssemblyCopyright("Copyright © Telrinia 2019")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

// Если задать для параметра ComVisible значение false, типы этой сборки будут недоступны
// для COM-объектов. Если вам необходимо обратиться к типу этой сборки через
// COM, задайте для атрибута ComVisible этого типа значение true.
[assembly: ComVisible(false)]

// Следующий GUID служит для получения ID typelib, если этот проект будет раскрыт для COM
[assembly: Guid("d9489c5b-7204-4bd6-9a7b-2b4951860b90")]

// Сведения о версии сборки состоят из следующих четырех значений:
//
//      Основной номер версии
//      Дополнительный номер версии 
//      Номер сборки
//      Редакция
//
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
