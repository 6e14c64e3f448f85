/*
 * Declares LicenseWrap, an internal class with no members.
 */
using System.Data.SQLite;
using System.Security.Cryptography;
using System.ComponentModel.DataAnnotations;
using Resto.Front.Api;
using System.Timers;

namespace BankTerminalConnector
{
  class LicenseWrap
  {      
  }
}
