namespace GalnoNor.Optimizer.Models;
