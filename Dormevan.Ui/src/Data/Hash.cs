using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Dormevan.Ui.Data;

public class Hash
{
    public const int KeySize = 64;
    
    /// <summary>
    /// Pbkdf2 - non linear hash algorithm, SHA512 - hard to find hops
    /// 350 000 - recommended amount of iterations
    /// KeySize - output hash length 64 byte
    /// </summary>
    private const int Iterations = 350000;
    private HashAlgorithmName _hashAlgorithm = HashAlgorithmName.SHA512;
    
    /// <summary>
    /// Each password gets its own random salt; it is stored in front of the hash, hex-encoded.
    /// </summary>
    public string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(KeySize);
        
        var hash = Rfc2898DeriveBytes.Pbkdf2
        (
            Encoding.UTF8.GetBytes(password),
            salt,
            Iterations, 
            _hashAlgorithm,
            KeySize
        );

        return Convert.ToHexString(salt) + Convert.ToHexString(hash);
    }
    
    /// <summary>
    /// A stored hash without its salt in front (written before salts were stored) is checked with the given salt.
    /// </summary>
    public bool VerifyPassword(string password, string hash, byte[] salt)
    {
        if (hash.Length > KeySize * 2)
        {
            salt = Convert.FromHexString(hash[..(KeySize * 2)]);
            hash = hash[(KeySize * 2)..];
        }
        var hashToCompare = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, _hashAlgorithm, KeySize);
        
        return hashToCompare.SequenceEqual(Convert.FromHexString(hash));
    }

    public byte[] GenerateDefaultSalt()
    {
        return new byte[KeySize];
    }
}
