using System.Security.Cryptography;

namespace PctCore;
