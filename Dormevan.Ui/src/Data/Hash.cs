using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Dormevan.Ui.Data;

public class Hash
{
    /// <summary>
    /// KeySize is both the output hash length and the salt length in bytes; 64 bytes give a
    /// 128-character hex string.
    /// </summary>
    public const int KeySize = 64;
    
    /// <summary>
    /// Pbkdf2 - non linear hash algorithm, SHA512 - hard to find hops
    /// 350 000 - recommended amount of iterations
    /// KeySize - output hash length 64 byte
    /// </summary>
    private const int Iterations = 350000;
    private HashAlgorithmName _hashAlgorithm = HashAlgorithmName.SHA512;
    
    public string HashPassword(string password)
    {
        var salt = GenerateDefaultSalt();
        
        var hash = Rfc2898DeriveBytes.Pbkdf2
        (
            Encoding.UTF8.GetBytes(password),
            salt,
            Iterations, 
            _hashAlgorithm,
            KeySize
        );

        return Convert.ToHexString(hash);
    }
    
    /// <summary>
    /// Iterations, algorithm and KeySize must match HashPassword or stored hashes never verify; a
    /// non-hex or odd-length hash throws FormatException.
    /// </summary>
    public bool VerifyPassword(string password, string hash, byte[] salt)
    {
        var hashToCompare = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, _hashAlgorithm, KeySize);
        
        return hashToCompare.SequenceEqual(Convert.FromHexString(hash));
    }

    public byte[] GenerateDefaultSalt()
    {
        return new byte[KeySize];
    }
}
