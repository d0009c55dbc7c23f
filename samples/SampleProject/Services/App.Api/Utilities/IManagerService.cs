namespace App.ServiceInvoker.Interfaces;

/// <summary>Marks a manager whose public methods the front end calls.</summary>
public interface IManagerService;
