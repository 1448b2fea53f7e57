using System.Windows;
namespace GuitarVideoBuilder2;
// SKELETON
public class AboutWindow : Window { }
