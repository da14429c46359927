namespace GalbeLix.Core.Commands;
