// Тесты (tests/Dormevan.Tests) обращаются к внутренним классам сервера.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Dormevan.Tests")]
