/*
 * Carries one user's id, name, password and role; XML serialization maps it to a User root
 * element.
 */
using System;
using System.Xml.Serialization;

namespace Dormevan.Ui.Data.Dtos
{
    [Serializable]
    [XmlRoot("User")]
    public class UserDto
    {
        public int Id { get; set; }

        public string Name { get; set; } = String.Empty;

        public string Password { get; set; } = string.Empty;
        
        public string Role { get; set; } = string.Empty;
    }
}
