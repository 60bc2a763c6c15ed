using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services;
using CYRIVIA.Shared;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Invoices;
