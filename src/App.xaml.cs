using System.Windows;

namespace PriraFen;

public partial class App : Application;
