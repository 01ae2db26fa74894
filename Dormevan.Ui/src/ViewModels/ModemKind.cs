/*
 * Modem kinds are numbered from 1, so the default value 0 matches no member.
 */
namespace Dormevan.Ui.ViewModels;

public enum ModemKind
{
	Опрос = 1,
	Прием = 2,
	Универсальный = 3
}
