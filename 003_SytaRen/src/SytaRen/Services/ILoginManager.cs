using SytaRen.TransferModel.Customer;
using SytaRen.TransferModel.User;

namespace SytaRen.Services
{
  /// <summary>
  /// Logs users in and holds the logged-in user and the institution they work in.
  /// </summary>
  public interface ILoginManager
  {
    User CurrentUser { get; }

    Institution SelectedInstitution { get; set; }

    void Login( string username, string password );

    void Login( string tokenJson, DataSource externalDataSource );
  }
}
