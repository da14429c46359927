using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;
