namespace Dormevan.Ui.Services.EditAddressServices
{
    using DeviceAddressSchemes = Dormevan.Ui.Data.DeviceAddressSchemes;

    /// <summary>
    /// Класс <see cref="EditAddressCommon"/>, который отвечает за редакцию общих параметров адреса
    /// </summary>
    public static class EditAddressCommon
    {
        /// <summary>
        /// Метод <see cref="GetLapbAddress"/> отвечает за получения lapb-адреса
        /// </summary>
        /// <param name="url">Адрес типа <see cref="Uri"/></param>
        /// <returns>Значение типа int</returns>
        public static int GetLapbAddress(Uri url)
        {
            // AbsolutePath starts with "/", so "/5" splits into "" and "5". The address is the
            // first segment after the root, or empty when there is none.
            var urlPaths = url.AbsolutePath.Split("/");
            // A path of "/" splits into two empty strings and gives an empty address. A path of
            // "/5/x" gives "5".
            var urlAdress = urlPaths.Length > 1 ? urlPaths[1] : string.Empty;
            // GSM schemes keep the address in the port rather than the path. A port the scheme
            // treats as default counts as 0.
            if (DeviceAddressSchemes.GsmAddressScheme.Addresses.Contains(url.Scheme))
            {
                return url.IsDefaultPort ? 0 : url.Port;
            }

            // A missing or non-numeric segment gives 0 rather than an exception.
            var result = int.TryParse(urlAdress, out var lapbAddress);
            if (result == false)
            {
                return 0;
            }

            // A leading sign is accepted, so a segment of "-3" returns -3.
            return lapbAddress;
        }
    }
}
