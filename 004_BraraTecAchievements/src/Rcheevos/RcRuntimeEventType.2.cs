namespace BraraTec.Achievements.Rcheevos;
